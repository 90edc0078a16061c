/*
 * Holds the user permission code string for batch allocation.
 */
namespace Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Definitions
{
    public static class TordeniaUserPermissionCodesQualeVik
    {
        public const string BATCH_ALLOCATION = "TORDENIA_MOV_BAAL";
    }
}
