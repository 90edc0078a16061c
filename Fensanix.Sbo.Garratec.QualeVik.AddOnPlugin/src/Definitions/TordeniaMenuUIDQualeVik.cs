/*
 * Holds the menu UID string that the batch allocation form's SboForm attribute repeats.
 */
namespace Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Definitions
{
    public static class TordeniaMenuUIDQualeVik
    {
        public const string DR_BATCH_ALLOCATIONMENU = "TORDENIA_DR_BAAL";
    }
}
