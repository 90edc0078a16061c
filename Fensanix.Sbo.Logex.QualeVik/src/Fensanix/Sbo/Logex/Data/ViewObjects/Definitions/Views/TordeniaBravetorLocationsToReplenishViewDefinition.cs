/*
 * Names the database view of storage locations to replenish and its columns. Each row pairs a
 * storage location with an item and its transactional info key. It adds the minimum and maximum
 * number of items, a replenish quantity, the quantity on the location and on replenishment orders,
 * and the quantities still to replenish. The pick-list quantity and its matching to-replenish
 * column form a second set of figures. The NAME values are used as column names, so a renamed view
 * column must be changed here too.
 */
namespace Fensanix.Sbo.Logex.Data.ViewObjects.Definitions.Views
{
    /// <summary>
    /// Defines the view of storage locations to replenish.
    /// </summary>
    public static class TordeniaBravetorLocationsToReplenishViewDefinition
    {
        public const string NAME = "TORDENIA_MOV_LOCATIONS_TO_REPLENISH";

        public static class Columns
        {
            public static class StorLocCode
            {
                public const string NAME = "StorLocCode";
            }

            public static class ItemCode
            {
                public const string NAME = "ItemCode";
            }

            public static class ItemTransactionalInfoKey
            {
                public const string NAME = "ItemTransactionalInfoKey";
            }

            public static class MinNumberOfItems
            {
                public const string NAME = "MinNumberOfItems";
            }

            public static class MaxNumberOfItems
            {
                public const string NAME = "MaxNumberOfItems";
            }

            public static class ReplenishQty
            {
                public const string NAME = "ReplenishQty";
            }

            public static class QtyOnStorLoc
            {
                public const string NAME = "QtyOnStorLoc";
            }

            public static class QtyOnRepOrder
            {
                public const string NAME = "QtyOnRepOrder";
            }

            /// <summary>
            /// QtyToReplenish and QtyToReplenishPickList are separate columns, so a caller must
            /// read the one matching the quantity it works from.
            /// </summary>
            public static class QtyToReplenish
            {
                public const string NAME = "QtyToReplenish";
            }

            public static class PickListQuantity
            {
                public const string NAME = "PickListQuantity";
            }

            public static class QtyToReplenishPickList
            {
                public const string NAME = "QtyToReplenishPickList";
            }
        }
    }
}
