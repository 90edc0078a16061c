/*
 * Holds two DSP send point codes; AFTER_DELIVERY_CREATED carries the shorter value AFTER_DELIVERY.
 */
namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions
{
    public class TordeniaMovSendDSPCodes
    {
        public const string AFTER_DELIVERY_CREATED = "AFTER_DELIVERY";
        public const string AFTER_PACKING = "AFTER_PACKING";
    }
}
