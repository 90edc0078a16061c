/*
 * Holds a single string constant, the replenishment generator extension code.
 */
namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions
{
    public class TordeniaExtensionCodesMOV
    {
        public const string REPLENISHMENT_GENERATOR = "MOV_RPGE";
    }
}
