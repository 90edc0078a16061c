using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines DG UN code table.
    /// </summary>
    public static class TordeniaDgUnCodeTableMOV
    {
        /// <summary>
        /// DG UN code table name.
        /// </summary>
        public const string NAME = "@TORDENIA_DG_UNCODE";

        /// <summary>
        /// DG UN code table description.
        /// </summary>
        public const string DESCR = "DG Un Code";

        /// <summary>
        /// Defines DG UN code table columns.
        /// </summary>
        public class Columns : SboUserTableMasterDataColumns
        {
        }
    }
}
