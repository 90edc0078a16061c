// Stand-in of the maker's framework: the WMS view objects (typed query results) and the free-stock search parameters.
using System.Collections.Generic;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.Data.SearchObjects;

namespace Fensanix.Sbo.Logex.Data.SearchObjects
{
    /// <summary>The order free stock is given in.</summary>
    public enum FreeStockOrderBy
    {
        FEFO_PickLocation,
        FEFO_PickLocationFromDate,
        FEFO_PickLocationFromDateNoExpired,
        QualityStatusMinimumDaysDoc,
    }
}

namespace Fensanix.Sbo.Logex.Data.SearchParams
{
    /// <summary>What free stock is summed over.</summary>
    public enum InventoryGroupingLevel
    {
        Item,
        StorageLocation,
        GroupByStorageLocationAndBatch,
        GroupByStorageLocationAndLU,
    }

    /// <summary>Which free stock to give and how: filters, grouping and order.</summary>
    public class GetFreeStockParams
    {
        public InventoryGroupingLevel GroupingLevel { get; set; }
        public string ItemCode { get; set; }
        public string CardCode { get; set; }
        public string TordeniaWarehouseCode { get; set; }
        public IList<string> QualityStatusCodes { get; set; } = new List<string>();
        public string BatchNumber { get; set; }
        public string BatchNumberForTotalTable { get; set; }
        public int? ItemTransactionalInfoKey { get; set; }
        /// <summary>Null: no filter on logistic unit.</summary>
        public int? LogisticUnitIdentificationKey { get; set; }
        /// <summary>Filter on LogisticUnitIdentificationKey even when it is null (then only stock not on a logistic unit).</summary>
        public bool ForceSpecificLogisticUnitIdentificationKey { get; set; }
        public bool GetExpiredStock { get; set; }
        public System.DateTime DateToGetExpiredStock { get; set; }
        public bool AddShelfLifeToDateToGetExpiredStock { get; set; }
        public FreeStockOrderBy OrderBy { get; set; }
        public bool ExcludeLostAndFound { get; set; }
        public bool ExcludeDisallowedLocations { get; set; }
    }
}

namespace Fensanix.Sbo.Logex.Data.ViewObjects
{
    /// <summary>Stock rows: each property reads the column of the same name.</summary>
    public class TordeniaInventoryView : SboRecordsetWrapper
    {
        public string ItemCode => GetTypedValue<string>("ItemCode");
        public string ItemName => GetTypedValue<string>("ItemName");
        public string StorLocCode => GetTypedValue<string>("StorLocCode");
        public string QualityStatusCode => GetTypedValue<string>("QualityStatusCode");
        public string BatchNumber => GetTypedValue<string>("BatchNumber");
        public int? ItemTransactionalKey => GetTypedValue<int?>("ItemTransactionalKey");
        public int? LUID => GetTypedValue<int?>("LUID");
        public double Quantity => GetTypedValue<double>("Quantity");
        public string Uom => GetTypedValue<string>("Uom");
    }

    /// <summary>
    /// Free stock per batch (and, for the pick-location orderings, per storage location and logistic unit in the
    /// columns StorLocCode and LogUnitIdentKey, read through the indexer).
    /// </summary>
    public class TordeniaGetFreeStockBatchNumberBestBeforeDateView : SboRecordsetWrapper
    {
        public string BatchNumber => GetTypedValue<string>("BatchNumber");
        public string QualityStatusCode => GetTypedValue<string>("QualityStatusCode");
        public int? ItemTransactionalInfoKey => GetTypedValue<int?>("ItemTransactionalInfoKey");
        public double Quantity => GetTypedValue<double>("Quantity");
    }

    /// <summary>Free stock per item and quality status.</summary>
    public class TordeniaGetFreeStockItemQualityStatusView : SboRecordsetWrapper
    {
        public double Quantity => GetTypedValue<double>("Quantity");
    }
}
