/*
 * Names the database view that links component lines of sales deliveries to the sales item line
 * they belong to. Each row carries the document keys, the sales item's line number and item code,
 * the component's line number and quantity, and a display order. Code reading the view uses these
 * NAME constants as column names, so they must match the view exactly.
 */
namespace Fensanix.Sbo.Logex.Data.ViewObjects.Definitions.Views
{
    /// <summary>
    /// Defines the component sales delivery item view.
    /// </summary>
    public static class TordeniaBravetorComponentSalesDeliveryItemViewDefinition
    {
        public const string NAME = "TORDENIA_MOV_COMPONENT_SALES_DELIVERY_ITEM";
        public const string DESCR = "The Tordenia Component Sales Delivery item";

        public static class Columns
        {
            /// <summary>
            /// DocEntry and ObjType together identify the document, since document entries are
            /// numbered within each object type.
            /// </summary>
            public static class DocEntry
            {
                public const string NAME = "DocEntry";
            }

            public static class ObjType
            {
                public const string NAME = "ObjType";
            }

            public static class SalesItemLineNum
            {
                public const string NAME = "SalesItemLineNum";
            }

            public static class SalesItemItemCode
            {
                public const string NAME = "SalesItemItemCode";
            }

            public static class ComponentLineNum
            {
                public const string NAME = "ComponentLineNum";
            }

            public static class ComponentQuantity
            {
                public const string NAME = "ComponentQuantity";
            }

            public static class VisOrder
            {
                /// <summary>
                /// Display position of the line, which can differ from its line number.
                /// </summary>
                public const string NAME = "VisOrder";
            }
        }
    }
}
