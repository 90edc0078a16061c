using System.Linq;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines the table of storage locations blocked for replenishment.
    /// </summary>
    [SboCertificationDocGenColumnDescrAttribute(typeof(SboUserTableMasterDataColumns))]
    public static class TordeniaBlockReplenishmentTableMOV
    {
        /// <summary>
        /// Blocked replenishment table name.
        /// </summary>
        public const string NAME = "@TORDENIA_MOV_BRSL";

        /// <summary>
        /// Blocked replenishment table description.
        /// </summary>
        public const string DESCR = "Replenishment from this storage location is not possible";

        /// <summary>
        /// Defines blocked replenishment table columns.
        /// </summary>
        public class Columns : SboUserTableMasterDataColumns
        {
        }
    }
}
