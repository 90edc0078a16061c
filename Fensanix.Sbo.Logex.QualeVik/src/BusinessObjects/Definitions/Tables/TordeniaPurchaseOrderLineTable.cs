using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines PurchaseOrder line overview.
    /// </summary>
    public static class TordeniaPurchaseOrderLineTable
    {
        /// <summary>
        /// Defines PurchaseOrder line table columns.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            ///  User field on PurchaseOrder line level that contains the filled Comments.
            /// </summary>
            public static class CommentsLine
            {
                /// <summary>
                /// Memo type, so this field has no SIZE. The name is shared with the other document
                /// line tables.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_COMMENTS";
                public const string DESCR = "Comments line";
                public const SboFieldType TYPE = SboFieldType.Memo;
            }

            /// <summary>
            /// User field on PurchaseOrder line level that contains the filled Serial Number.
            /// </summary>
            public static class SerialNumber
            {
                /// <summary>
                /// Only purchase order lines define this field. It holds at most 32 characters.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_SENU";
                public const string DESCR = "Serienummer";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 32;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// User field on PurchaseOrder line level that contains the Sales Order Line number.
            /// Allready used in the custom making of the goodsIssue with TripleS logic. (Fase 2)
            /// </summary>
            public static class SalesOrderLineNumber
            {
                /// <summary>
                /// Same name and type as on the sales delivery and production lines; keep them
                /// identical.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_SAL_LINENUM";
                public const string DESCR = "Sales order line number";
                public const SboFieldType TYPE = SboFieldType.Number;
            }

            /// <summary>
            /// User field on PurchaseOrder line level that contains the line number of batch. Allready used in
            /// the custom making of the goodsIssue with TripleS logic.
            /// </summary>
            public static class BatchLineNumber
            {
                /// <summary>
                /// Numeric line number of the batch. It is shared by name with the other line
                /// tables.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_BAT_LINENUM";
                public const string DESCR = "Batch line number";
                public const SboFieldType TYPE = SboFieldType.Number;
            }
        }
    }
}
