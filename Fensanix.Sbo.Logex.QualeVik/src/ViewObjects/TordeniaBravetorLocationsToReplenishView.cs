/*
 * Exposes recordset columns as typed, read-only properties, each getter reading the column of the
 * same name through the base class indexer or GetTypedValue on every access. The class keeps no
 * state of its own.
 */
using System;
using System.Globalization;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;


namespace Fensanix.Sbo.Logex.QualeVik.ViewObjects
{
    public class TordeniaBravetorLocationsToReplenishView : SboRecordsetWrapper
    {
        public string ItemCode
        {
            // Convert.ToString with the invariant culture keeps the text independent of the user's
            // locale, and a null column value yields an empty string rather than null.
            get { return Convert.ToString(this["ItemCode"], CultureInfo.InvariantCulture); }
        }

        public string StorLocCode
        {
            get { return Convert.ToString(this["StorLocCode"], CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Every quantity column here is read as a double, so callers comparing them should allow
        /// for rounding.
        /// </summary>
        public double MaxNumberOfItems
        {
            get { return GetTypedValue<double>("MaxNumberOfItems"); }
        }

        public double MinNumberOfItems
        {
            get { return GetTypedValue<double>("MinNumberOfItems"); }
        }

        public double QtyOnRepOrder
        {
            get { return GetTypedValue<double>("QtyOnRepOrder"); }
        }

        public double QtyOnStorLoc
        {
            get { return GetTypedValue<double>("QtyOnStorLoc"); }
        }

        public double QtyToReplenish
        {
            get { return GetTypedValue<double>("QtyToReplenish"); }
        }

        public double ReplenishQty
        {
            get { return GetTypedValue<double>("ReplenishQty"); }
        }

        public double QtyToReplenishPickList
        {
            get { return GetTypedValue<double>("QtyToReplenishPickList"); }
        }

        public double PickListQuantity
        {
            get { return GetTypedValue<double>("PickListQuantity"); }
        }

        /// <summary>
        /// Unlike the other numeric columns, this one is typed as int?, so callers must check
        /// HasValue before using it.
        /// </summary>
        public int? ItemTransactionalInfoKey
        {
            get { return GetTypedValue<int?>("ItemTransactionalInfoKey"); }
        }
    }
}
