/*
 * Holds the two send file codes as string constants, PCF and DSP.
 */
namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions
{
    public class TordeniaMovSendFileCodes
    {
        public const string PCF_FILE = "PCF";
        public const string DSP_FILE = "DSP";
    }
}
