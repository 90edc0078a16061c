using Fensanix.Foundation.Data.Common.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions
{
    /// <summary>
    /// Defines config codes names.
    /// </summary>
    public static class TordeniaConfigCodesMOV
    {
        #region interface monitor
        /// <summary>
        /// Interface Monitor Export Path code.
        /// </summary>
        public const string INTERFACE_MONITOR_CUST_OUT_PATH = "IM_O_CP";

        /// <summary>
        /// Interface monitor outbound archive path.
        /// </summary>
        public const string INTERFACE_MONITOR_OUT_CUST_ARCHIVE_PATH = "IM_O_ACP";

        /// <summary>
        /// Interface monitor outbound error path.
        /// </summary>
        public const string INTERFACE_MONITOR_OUT_CUST_ERROR_PATH = "IM_O_ECP";

        #endregion
    }
}
