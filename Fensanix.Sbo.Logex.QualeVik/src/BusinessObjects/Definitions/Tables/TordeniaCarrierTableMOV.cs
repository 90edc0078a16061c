/*
 * Names the user table of available carriers; Columns adds nothing, so each row has only the
 * master data columns it inherits from SboUserTableMasterDataColumns.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    [SboCertificationDocGenColumnDescr(typeof(SboUserTableMasterDataColumns))]
    public static class TordeniaCarrierTableMOV
    {
        public const string NAME = "@TORDENIA_MOV_CARRI";

        public const string DESCR = "Available Carriers";

        public class Columns : SboUserTableMasterDataColumns
        {
        }
    }
}
