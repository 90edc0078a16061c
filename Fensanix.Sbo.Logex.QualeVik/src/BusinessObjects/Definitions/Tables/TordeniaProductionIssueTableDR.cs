using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines Production Issue Table.
    /// </summary>
    public static class TordeniaProductionIssueTableDR
    {
        /// <summary>
        /// Defines production issue header table columns.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// Userfield representing the "Opdrachtgever code". (Fase 2)
            /// </summary>
            public static class InitiatorCode
            {
                /// <summary>
                /// Every header field in this class is also defined with the same name, type and
                /// size on the production receipt, sales delivery and sales credit note tables.
                /// Keep them in step: the user field exists once per table, and shared code reads
                /// it by name.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_IMSC";
                public const string DESCR = "Opdrachtgever code";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 15;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// Userfield representing the "Opdrachtgever name". (Fase 2)
            /// </summary>
            public static class InitiatorName
            {
                /// <summary>
                /// Alpha field of 100 characters; longer names cannot be stored.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_IMSN";
                public const string DESCR = "Opdrachtgever naam";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 100;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// Userfield for the logistic carrier code. (Fase 2)
            /// </summary>
            public static class LogisticCarrierCode
            {
                /// <summary>
                /// Alpha field of 20 characters that holds the carrier code.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_LOGCAR";
                public const string DESCR = "Logistic carrier code";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 20;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// Userfield represending the number of colli.
            /// </summary>
            public static class Colli
            {
                /// <summary>
                /// Numeric field with no size given; it holds the count of colli.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_COLLI";
                public const string DESCR = "Number of colli";
                public const SboFieldType TYPE = SboFieldType.Number;
            }

            /// <summary>
            /// User field on header level that contains the filled Sales Order number.
            /// Allready used in the custom making of the goodsIssue with TripleS logic. (Fase 2)
            /// </summary>
            public static class SalesOrderNumber
            {
                /// <summary>
                /// Stored as Alpha of size 20, not as a number, so it is read and compared as text.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_SAL_ORDR";
                public const string DESCR = "Sales order number";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 20;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// Represends the customer-number, which comes back from the order-file.
            /// </summary>
            public static class CustomerPO
            {
                /// <summary>
                /// Unlike the other fields, this name has no TORDENIA_DR prefix. Code that looks fields
                /// up by that prefix will not find it.
                /// </summary>
                public const string NAME = "U_CUSTOMER_PO";
                public const string DESCR = "CUSTOMER PO";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                /// <summary>
                /// Maximum of 45 characters; longer customer PO values cannot be stored.
                /// </summary>
                public const int SIZE = 45;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

        }
    }
}
