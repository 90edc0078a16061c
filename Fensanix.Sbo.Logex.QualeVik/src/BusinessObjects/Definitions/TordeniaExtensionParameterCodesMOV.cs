/*
 * Holds a single string constant, the replenishment generator parameter code.
 */
namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions
{
    public class TordeniaExtensionParameterCodesMOV
    {
        public const string REPLENISHMENT_GENERATOR_CLOSE_OPEN_FIRST = "MOV_RGCO";
    }
}
