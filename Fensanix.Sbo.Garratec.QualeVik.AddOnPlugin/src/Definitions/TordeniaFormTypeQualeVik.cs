namespace Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Definitions
{
    public static class TordeniaFormTypeQualeVik
    {
        /// <summary>
        /// Must equal the form type in the SboForm attribute on TordeniaBravetorBatchAllocationForm.
        /// </summary>
        public const string BRAVETOR_BATCH_ALLOCATION = "TORDENIA_MOV_01";
    }
}
