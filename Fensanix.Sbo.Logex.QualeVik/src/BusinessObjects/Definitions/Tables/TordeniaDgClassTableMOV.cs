using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines DG class table.
    /// </summary>
    public static class TordeniaDgClassTableMOV
    {
        /// <summary>
        /// DG class table name.
        /// </summary>
        public const string NAME = "@TORDENIA_DG_CLASS";

        /// <summary>
        /// DG class table description.
        /// </summary>
        public const string DESCR = "DG class";

        /// <summary>
        /// Defines DG class table columns.
        /// </summary>
        public class Columns : SboUserTableMasterDataColumns
        {
        }
    }
}
