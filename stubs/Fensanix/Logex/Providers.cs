// Stand-in of the maker's framework: the WMS providers (persistence and lookups behind the business objects).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Convertors;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Providers.Filtering;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.SearchParams;
using Fensanix.Sbo.Logex.Data.ViewObjects;

namespace Fensanix.Foundation.Data.Sbo.Providers.Filtering
{
    /// <summary>Builds the WHERE conditions of the providers' queries, with numbered parameters.</summary>
    public class SboQueryFilter
    {
        private readonly List<string> m_conditions = new List<string>();
        private readonly List<object> m_values = new List<object>();

        public object[] Values => m_values.ToArray();

        /// <summary>[column] = value, or [column] IS NULL for a null value.</summary>
        public SboQueryFilter Equal(string column, object value)
        {
            if (value == null)
                m_conditions.Add(column + " IS NULL");
            else
                m_conditions.Add(column + " = " + Add(value));
            return this;
        }

        /// <summary>[column] IN (values); no rows match an empty list.</summary>
        public SboQueryFilter In(string column, IEnumerable<object> values)
        {
            var names = values.Select(Add).ToList();
            m_conditions.Add(names.Count == 0 ? "1 = 0" : column + " IN (" + string.Join(", ", names) + ")");
            return this;
        }

        public SboQueryFilter Condition(string condition)
        {
            m_conditions.Add(condition);
            return this;
        }

        public string Where => m_conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", m_conditions);

        private string Add(object value)
        {
            m_values.Add(value);
            return "@p" + (m_values.Count - 1);
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    /// <summary>Runs a query into a typed view object.</summary>
    public class TordeniaCommandProviderInternal : SboProvider
    {
        public TordeniaCommandProviderInternal(TordeniaDbConnection conn) : base(conn) { }

        public T RunQuery<T>(string query) where T : SboRecordsetWrapper, new() =>
            SboRecordsetHelper.RunQuery<T>(null, query, Connection);
    }
}

namespace Fensanix.Sbo.Logex.Data.Providers
{
    // ---- Interface monitor ----

    public class TordeniaInterfaceMonitorProvider : SboProvider<TordeniaInterfaceMonitor>
    {
        public TordeniaInterfaceMonitorProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>A new line added to the monitor (saved with it by AddBO/UpdateBO).</summary>
        public TordeniaInterfaceMonitorLine GetNewAddedLine(TordeniaInterfaceMonitor monitor, bool setCreateDateTime)
        {
            var line = (TordeniaInterfaceMonitorLine)GetNewAddedLineObject(monitor);
            if (setCreateDateTime)
                line.CreateDateTime = DateTime.Now;
            return line;
        }
    }

    // ---- Convertors ----

    /// <summary>The convertors of the convertor table (CONVSTR, CONVBOOL, CONVINT, CONVDEC), by the data type stored with each.</summary>
    public class TordeniaConvertorProvider : SboProvider
    {
        public TordeniaConvertorProvider(TordeniaDbConnection conn) : base(conn) { }

        public IConvertor GetConvertor(string convertorCode)
        {
            object dataType = Scalar("SELECT [DataType] FROM [TORDENIA_CONVERTOR] WHERE [Code] = @p0", convertorCode);
            if (dataType == null)
                throw new FensanixException($"Convertor {convertorCode} not found");
            return new DataTypeConvertor(Convert.ToString(dataType, CultureInfo.InvariantCulture));
        }

        private class DataTypeConvertor : IConvertor
        {
            private readonly string m_dataType;
            public DataTypeConvertor(string dataType) { m_dataType = dataType; }

            public object ConvertStringToObject(string value)
            {
                switch (m_dataType)
                {
                    case "Boolean":
                        return TordeniaParameterValueProvider.ToBoolean(value);
                    case "Int32":
                        return SystemInt32Convertor.ObjectToIntOrNull(value);
                    case "Double":
                        return string.IsNullOrEmpty(value) ? (double?)null : double.Parse(value, CultureInfo.InvariantCulture);
                    default:
                        return value;
                }
            }
        }
    }

    // ---- Extension parameters ----

    public static class TordeniaParameterValueProvider
    {
        /// <summary>The parameter's value as T (converted from its text when it is not a T); the default when the parameter is missing or empty.</summary>
        public static T GetParameterValue<T>(IDictionary<string, TordeniaParameterValue> parameters, string parameterCode, T defaultValue)
        {
            TordeniaParameterValue parameter;
            if (parameters == null || !parameters.TryGetValue(parameterCode, out parameter) || parameter == null || parameter.Value == null || parameter.Value as string == "")
                return defaultValue;
            if (parameter.Value is T typed)
                return typed;
            string text = Convert.ToString(parameter.Value, CultureInfo.InvariantCulture);
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string))
                return (T)(object)text;
            if (type == typeof(bool))
                return (T)(object)ToBoolean(text);
            if (type.IsEnum)
                return (T)Enum.Parse(type, text, true);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Y, True and 1 are true; anything else is false.</summary>
        internal static bool ToBoolean(string value)
        {
            string text = (value ?? "").Trim();
            return text == "Y" || text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The pick-list proposal generator's settings.</summary>
    public class TordeniaPickListProposalProvider : SboProvider
    {
        /// <summary>The extension type code of the pick-list proposal generator.</summary>
        public const string EXTENSION_TYPE_CODE = "PST";

        public TordeniaPickListProposalProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>
        /// The parameters of the pick-list proposal generator extension, keyed by their general parameter code
        /// (their own code when they have none), each with its default value.
        /// </summary>
        public TordeniaDictionary<string, TordeniaParameterValue> GetParametersProposalGenerator()
        {
            var result = new TordeniaDictionary<string, TordeniaParameterValue>();
            using (ISboRecordset rs = Query("SELECT [p].[Code], [p].[GeneralParameterCode], [p].[ConvertorCode], [p].[DefaultValue] FROM [TORDENIA_EXTENSION_PARAMETER] [p]" +
                " INNER JOIN [TORDENIA_EXTENSION] [e] ON [e].[Code] = [p].[ExtensionCode] WHERE [e].[ExtensionTypeCode] = @p0", EXTENSION_TYPE_CODE))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    string code = rs.GetTypedValue<string>("GeneralParameterCode");
                    if (string.IsNullOrEmpty(code))
                        code = rs.GetTypedValue<string>("Code");
                    result[code] = new TordeniaParameterValue
                    {
                        Code = code,
                        ConvertorCode = rs.GetTypedValue<string>("ConvertorCode"),
                        Value = rs.GetTypedValue<string>("DefaultValue"),
                    };
                }
            }
            return result;
        }
    }

    // ---- Inventory, lockings, warehouses ----

    public class TordeniaInventoryLockingDetailProvider : TordeniaDataInternalKeyProvider<TordeniaInventoryLockingDetail>
    {
        public TordeniaInventoryLockingDetailProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>
        /// The lockings of the given stock (item, batch key, logistic unit, quality status; null matches only null)
        /// at the given level for one document line in one warehouse; a null lock status matches any status.
        /// </summary>
        public CollectionWithDispose<TordeniaInventoryLockingDetail> GetInventoryLockingDetailsByProductAndBase(
            string itemCode, int? itemTransactionalInfoKey, int? logisticUnitIdentKey, string qualityStatusCode, string inventoryLockStatusCode,
            TordeniaInventoryLockingLevel lockingLevel, string baseType, int baseEntry, int baseLine, string tordeniaWhsCode, bool forUpdate)
        {
            var filter = new SboQueryFilter()
                .Equal("[ItemCode]", itemCode)
                .Equal("[ItemTransactionalInfoKey]", itemTransactionalInfoKey)
                .Equal("[LogUnitIdentKey]", logisticUnitIdentKey)
                .Equal("[QualityStatusCode]", qualityStatusCode)
                .Equal("[InventoryLockingLevel]", lockingLevel.ToString())
                .Equal("[BaseType]", baseType)
                .Equal("[BaseEntry]", baseEntry)
                .Equal("[BaseLine]", baseLine)
                .Equal("[TordeniaWhsCode]", tordeniaWhsCode);
            if (inventoryLockStatusCode != null)
                filter.Equal("[InventoryLockStatusCode]", inventoryLockStatusCode);
            return new CollectionWithDispose<TordeniaInventoryLockingDetail>(
                QueryBOs<TordeniaInventoryLockingDetail>($"SELECT * FROM [{Map.Table}]{filter.Where} ORDER BY [InternalKey]", filter.Values));
        }
    }

    public class TordeniaInventoryProvider : SboProvider
    {
        public TordeniaInventoryProvider(TordeniaDbConnection conn) : base(conn) { }

        private class FreeStockRow
        {
            public string ItemCode, StorLocCode, BatchNumber, QualityStatusCode;
            public int? LogUnitIdentKey, ItemTransactionalInfoKey;
            public DateTime? BestBeforeDate;
            public double Quantity;
            public long InternalKey;
        }

        /// <summary>
        /// Free stock: the item's stock rows (TORDENIA_INVE) in the warehouse with the quality statuses, batch, batch key
        /// and logistic unit asked, not expired at the date (plus the item's shelf life in days when asked), without
        /// lost-and-found and disallowed locations when asked, in the order asked; less the lockings (TORDENIA_INLD) of
        /// that stock, one on a logistic unit from that unit's rows, one without from the batch's rows in that order;
        /// then summed per grouping level, groups with nothing free left out.
        /// </summary>
        public T GetFreeStock<T>(GetFreeStockParams p) where T : SboRecordsetWrapper, new()
        {
            var filter = new SboQueryFilter().Equal("[s].[ItemCode]", p.ItemCode).In("[s].[QualityStatusCode]", p.QualityStatusCodes.Cast<object>());
            if (p.TordeniaWarehouseCode != null)
                filter.Equal("[o].[TordeniaWhsCode]", p.TordeniaWarehouseCode);
            if (p.ItemTransactionalInfoKey != null)
                filter.Equal("[s].[ItemTransactionalInfoKey]", p.ItemTransactionalInfoKey);
            if (p.LogisticUnitIdentificationKey != null || p.ForceSpecificLogisticUnitIdentificationKey)
                filter.Equal("[s].[LogUnitIdentKey]", p.LogisticUnitIdentificationKey);
            if (!string.IsNullOrEmpty(p.BatchNumber))
                filter.Equal("[i].[BatchNumber]", p.BatchNumber);
            if (p.ExcludeLostAndFound)
                filter.Condition("COALESCE([o].[IsLostAndFound], 'N') <> 'Y'");
            if (p.ExcludeDisallowedLocations)
                filter.Condition("COALESCE([o].[DisallowAllocation], 'N') <> 'Y'");
            var rows = new List<FreeStockRow>();
            using (ISboRecordset rs = Query("SELECT [s].*, [i].[BatchNumber], [i].[BestBeforeDate] FROM [TORDENIA_INVE] [s] INNER JOIN [TORDENIA_OSE] [o] ON [o].[Code] = [s].[StorLocCode]" +
                " LEFT JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [s].[ItemTransactionalInfoKey]" + filter.Where, filter.Values))
            {
                for (; !rs.EoF; rs.MoveNext())
                    rows.Add(new FreeStockRow
                    {
                        ItemCode = rs.GetTypedValue<string>("ItemCode"),
                        StorLocCode = rs.GetTypedValue<string>("StorLocCode"),
                        BatchNumber = rs.GetTypedValue<string>("BatchNumber"),
                        QualityStatusCode = rs.GetTypedValue<string>("QualityStatusCode"),
                        LogUnitIdentKey = rs.GetTypedValue<int?>("LogUnitIdentKey"),
                        ItemTransactionalInfoKey = rs.GetTypedValue<int?>("ItemTransactionalInfoKey"),
                        BestBeforeDate = rs.GetTypedValue<DateTime?>("BestBeforeDate"),
                        Quantity = rs.GetTypedValue<double>("Quantity"),
                        InternalKey = rs.GetTypedValue<long>("InternalKey"),
                    });
            }

            if (!p.GetExpiredStock)
            {
                int shelfLife = p.AddShelfLifeToDateToGetExpiredStock
                    ? SystemInt32Convertor.ObjectToIntOrNull(Scalar("SELECT [ShelfLife] FROM [OITM] WHERE [ItemCode] = @p0", p.ItemCode)) ?? 0 : 0;
                DateTime firstGoodDate = p.DateToGetExpiredStock.Date.AddDays(shelfLife);
                rows.RemoveAll(r => r.BestBeforeDate != null && r.BestBeforeDate.Value.Date < firstGoodDate);
            }
            var ordered = p.OrderBy == SearchObjects.FreeStockOrderBy.QualityStatusMinimumDaysDoc
                ? rows.OrderBy(r => r.QualityStatusCode, StringComparer.Ordinal).ThenBy(r => r.BestBeforeDate ?? DateTime.MaxValue).ThenBy(r => r.BatchNumber, StringComparer.Ordinal)
                : rows.OrderBy(r => r.BestBeforeDate ?? DateTime.MaxValue);
            rows = ordered.ThenBy(r => r.StorLocCode, StringComparer.Ordinal).ThenBy(r => r.LogUnitIdentKey ?? int.MaxValue).ThenBy(r => r.InternalKey).ToList();

            DeductLockings(rows, new[] { p.ItemCode }, p.TordeniaWarehouseCode);

            Func<FreeStockRow, string> groupKey;
            switch (p.GroupingLevel)
            {
                case InventoryGroupingLevel.Item: groupKey = r => r.QualityStatusCode; break;
                case InventoryGroupingLevel.StorageLocation: groupKey = r => r.StorLocCode; break;
                case InventoryGroupingLevel.GroupByStorageLocationAndBatch: groupKey = r => r.StorLocCode + "|" + r.ItemTransactionalInfoKey + "|" + r.QualityStatusCode; break;
                default: groupKey = r => r.StorLocCode + "|" + r.LogUnitIdentKey + "|" + r.ItemTransactionalInfoKey + "|" + r.QualityStatusCode; break;
            }
            var result = new T();
            result.Load(new[] { "ItemCode", "StorLocCode", "LogUnitIdentKey", "ItemTransactionalInfoKey", "BatchNumber", "BestBeforeDate", "QualityStatusCode", "Quantity" },
                rows.GroupBy(groupKey).Select(g => new { Row = g.First(), Quantity = g.Aggregate(0.0, (sum, r) => SboQuantity.Add(sum, r.Quantity)) })
                    .Where(g => SboQuantity.Compare(g.Quantity, 0) > 0)
                    .Select(g => new object[] { g.Row.ItemCode, g.Row.StorLocCode, g.Row.LogUnitIdentKey, g.Row.ItemTransactionalInfoKey, g.Row.BatchNumber, g.Row.BestBeforeDate, g.Row.QualityStatusCode, g.Quantity }));
            return result;
        }

        /// <summary>
        /// Takes the lockings (TORDENIA_INLD) of the items (all when null) in the warehouse (all when null) from the stock
        /// rows: one on a logistic unit from that unit's rows, one without from the batch's rows in their order.
        /// </summary>
        private void DeductLockings(List<FreeStockRow> rows, IEnumerable<string> itemCodes, string tordeniaWhsCode)
        {
            var lockings = new SboQueryFilter();
            if (itemCodes != null)
                lockings.In("[ItemCode]", itemCodes);
            if (tordeniaWhsCode != null)
                lockings.Equal("[TordeniaWhsCode]", tordeniaWhsCode);
            using (ISboRecordset rs = Query("SELECT * FROM [TORDENIA_INLD]" + lockings.Where + " ORDER BY CASE WHEN [LogUnitIdentKey] IS NULL THEN 1 ELSE 0 END, [InternalKey]", lockings.Values))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    double locked = rs.GetTypedValue<double>("Quantity");
                    int? luid = rs.GetTypedValue<int?>("LogUnitIdentKey");
                    foreach (FreeStockRow row in rows.Where(r => r.ItemCode == rs.GetTypedValue<string>("ItemCode") && r.ItemTransactionalInfoKey == rs.GetTypedValue<int?>("ItemTransactionalInfoKey")
                        && r.QualityStatusCode == rs.GetTypedValue<string>("QualityStatusCode") && (luid == null || r.LogUnitIdentKey == luid)))
                    {
                        double taken = Math.Min(locked, row.Quantity);
                        row.Quantity = SboQuantity.Add(row.Quantity, -taken);
                        locked = SboQuantity.Add(locked, -taken);
                    }
                }
            }
        }

        /// <summary>
        /// Stock rows of the given warehouse, location, items, batches, best-before date, logistic units and statuses (a null
        /// filter takes all), first expiring first; without locked stock, the lockings are taken off as for free stock.
        /// </summary>
        public TordeniaInventoryView GetInventoryForFEFO(string tordeniaWhsCode, string storLocCode, Collection<string> itemCodes, Collection<string> batchNumbers,
            DateTime? bestBeforeDate, Collection<int> logisticUnitIdentKeys, string[] qualityStatusCodes, string orderBy, bool includeLockedStock)
        {
            var filter = new SboQueryFilter().Condition("[v].[Quantity] > 0");
            if (tordeniaWhsCode != null)
                filter.Equal("[o].[TordeniaWhsCode]", tordeniaWhsCode);
            if (storLocCode != null)
                filter.Equal("[v].[StorLocCode]", storLocCode);
            if (itemCodes != null)
                filter.In("[v].[ItemCode]", itemCodes);
            if (batchNumbers != null)
                filter.In("[i].[BatchNumber]", batchNumbers);
            if (bestBeforeDate != null)
                filter.Equal("date([i].[BestBeforeDate])", bestBeforeDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (logisticUnitIdentKeys != null)
                filter.In("[v].[LogUnitIdentKey]", logisticUnitIdentKeys.Cast<object>());
            if (qualityStatusCodes != null)
                filter.In("[v].[QualityStatusCode]", qualityStatusCodes);
            var view = Query<TordeniaInventoryView>("SELECT [v].[ItemCode], [m].[ItemName], [v].[StorLocCode], [v].[QualityStatusCode], [i].[BatchNumber]," +
                " [v].[ItemTransactionalInfoKey] AS [ItemTransactionalKey], [v].[LogUnitIdentKey] AS [LUID], [v].[Quantity], [v].[Uom]" +
                " FROM [TORDENIA_INVE] [v] LEFT JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [v].[ItemTransactionalInfoKey]" +
                " LEFT JOIN [OITM] [m] ON [m].[ItemCode] = [v].[ItemCode] LEFT JOIN [TORDENIA_OSE] [o] ON [o].[Code] = [v].[StorLocCode]" + filter.Where +
                " ORDER BY CASE WHEN [i].[BestBeforeDate] IS NULL THEN 1 ELSE 0 END, [i].[BestBeforeDate], [v].[InternalKey]", filter.Values);
            if (includeLockedStock)
                return view;
            var rows = new List<FreeStockRow>();
            var values = new List<object[]>();
            for (; !view.EoF; view.MoveNext())
            {
                rows.Add(new FreeStockRow { ItemCode = view.ItemCode, ItemTransactionalInfoKey = view.ItemTransactionalKey, QualityStatusCode = view.QualityStatusCode, LogUnitIdentKey = view.LUID, Quantity = view.Quantity });
                values.Add(Enumerable.Range(0, view.FieldCount).Select(i => view[i]).ToArray());
            }
            DeductLockings(rows, itemCodes, tordeniaWhsCode);
            var free = new TordeniaInventoryView();
            free.Load(Enumerable.Range(0, view.FieldCount).Select(view.GetFieldName), values.Select((row, i) => { row[7] = rows[i].Quantity; return row; })
                .Where((row, i) => SboQuantity.Compare(rows[i].Quantity, 0) > 0));
            return free;
        }

        /// <summary>The logistic unit holds only this item, exactly the given quantity of it.</summary>
        public bool IsFullMonoPallet(int logisticUnitIdentKey, string itemCode, double quantity)
        {
            using (ISboRecordset rs = Query("SELECT [ItemCode], SUM([Quantity]) AS [Quantity] FROM [TORDENIA_INVE] WHERE [LogUnitIdentKey] = @p0 GROUP BY [ItemCode]", logisticUnitIdentKey))
            {
                if (rs.RecordCount != 1)
                    return false;
                return rs.GetTypedValue<string>("ItemCode") == itemCode && SboQuantity.Compare(rs.GetTypedValue<double>("Quantity"), quantity) == 0;
            }
        }
    }

    /// <summary>
    /// The warehouse structure: every element (warehouse, zone, storage location) is a row of TORDENIA_OSE carrying
    /// the WMS warehouse it lies in; a warehouse row also names the ERP warehouse it stands for.
    /// </summary>
    public class TordeniaOseWarehouseProvider : SboProvider
    {
        public TordeniaOseWarehouseProvider(TordeniaDbConnection conn) : base(conn) { }

        public string GetTordeniaWarehouseCodeForSboWarehouse(string sboWhsCode, bool mustExist)
        {
            string code = (string)Scalar("SELECT [TordeniaWhsCode] FROM [TORDENIA_OSE] WHERE [SboWhsCode] = @p0 ORDER BY [Code]", sboWhsCode);
            if (code == null && mustExist)
                throw new FensanixException($"No WMS warehouse for warehouse {sboWhsCode}");
            return code;
        }

        public string GetWarehouseOfElement(string elementCode) =>
            (string)Scalar("SELECT [TordeniaWhsCode] FROM [TORDENIA_OSE] WHERE [Code] = @p0", elementCode);
    }

    public class TordeniaQualityStatusProvider : SboProvider
    {
        public TordeniaQualityStatusProvider(TordeniaDbConnection conn) : base(conn) { }
    }

    public class TordeniaPriorityProvider : SboProvider<TordeniaPriority>
    {
        public TordeniaPriorityProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>The priority marked default (else the one with the lowest sequence); null when there is none.</summary>
        public TordeniaPriority GetDefaultPriority() =>
            QueryBOs<TordeniaPriority>("SELECT * FROM [TORDENIA_PRIORITY] ORDER BY CASE WHEN [IsDefault] = 'Y' THEN 0 ELSE 1 END, [Sequence]").FirstOrDefault();
    }

    // ---- Moves and move orders ----

    public class TordeniaMoveProvider : SboProvider<TordeniaMove>
    {
        public TordeniaMoveProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>A new line added to the move (saved with it by AddBO). The flag is not used by the stand-in.</summary>
        public TordeniaMoveLine GetNewAddedLine(TordeniaMove move, bool copyDefaults) => (TordeniaMoveLine)GetNewAddedLineObject(move);

        /// <summary>
        /// Adds the move and its lines, and moves the stock of each line from its source (location, logistic unit, quality
        /// status) to its destination; returns the new DocEntry. Throws when a source holds less than its line moves.
        /// </summary>
        public int AddBO(TordeniaMove move, bool fromInterface)
        {
            int docEntry = AddBO(move);
            foreach (TordeniaMoveLine line in move.Lines)
            {
                double quantity = line.Quantity * line.QuantityPerUom;
                ChangeStock(line, line.SourceStorageLocationCode, line.SourceLogisticUnitIdentKey, line.SourceQualityStatusCode, -quantity);
                ChangeStock(line, line.DestinationStorageLocationCode, line.DestinationLogisticUnitIdentKey, line.DestinationQualityStatusCode, quantity);
            }
            return docEntry;
        }

        /// <summary>Adds the quantity to the stock row of the line's item and batch on the location, unit and status; a row left empty is removed.</summary>
        private void ChangeStock(TordeniaMoveLine line, string storLocCode, int? logisticUnitIdentKey, string qualityStatusCode, double quantity)
        {
            var filter = new SboQueryFilter().Equal("[ItemCode]", line.ItemCode).Equal("[ItemTransactionalInfoKey]", line.ItemTransactionalInfoKey)
                .Equal("[StorLocCode]", storLocCode).Equal("[LogUnitIdentKey]", logisticUnitIdentKey).Equal("[QualityStatusCode]", qualityStatusCode);
            using (ISboRecordset rs = Query($"SELECT [InternalKey], [Quantity] FROM [TORDENIA_INVE]{filter.Where}", filter.Values))
            {
                double left = SboQuantity.Add(rs.EoF ? 0 : rs.GetTypedValue<double>("Quantity"), quantity);
                if (SboQuantity.Compare(left, 0) < 0)
                    throw new FensanixException($"Not enough stock of item {line.ItemCode} on location {storLocCode} in quality status {qualityStatusCode} to move {-quantity}");
                if (rs.EoF)
                    Execute("INSERT INTO [TORDENIA_INVE] ([ItemCode], [StorLocCode], [QualityStatusCode], [ItemTransactionalInfoKey], [LogUnitIdentKey], [Quantity], [Uom])" +
                        " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", line.ItemCode, storLocCode, qualityStatusCode, line.ItemTransactionalInfoKey, logisticUnitIdentKey, left, line.Uom);
                else if (SboQuantity.Compare(left, 0) == 0)
                    Execute("DELETE FROM [TORDENIA_INVE] WHERE [InternalKey] = @p0", rs.GetTypedValue<int>("InternalKey"));
                else
                    Execute("UPDATE [TORDENIA_INVE] SET [Quantity] = @p0 WHERE [InternalKey] = @p1", left, rs.GetTypedValue<int>("InternalKey"));
            }
        }
    }

    public class TordeniaMoveOrderProvider : SboProvider<TordeniaMoveOrder>
    {
        private const string REPLENISH = nameof(TordeniaMoveOrderType.MoveOrderStorageLocationReplenish);

        public TordeniaMoveOrderProvider(TordeniaDbConnection conn) : base(conn) { }

        public TordeniaMoveOrderLine GetNewAddedLine(TordeniaMoveOrder moveOrder) => (TordeniaMoveOrderLine)GetNewAddedLineObject(moveOrder);

        public void ChangeQuantity(double newQuantity, TordeniaMoveOrderLine line)
        {
            line.Quantity = newQuantity;
        }

        /// <summary>
        /// Closes the open replenish orders (and their open lines) that replenish one of the given locations; every
        /// open replenish order when no locations are given.
        /// </summary>
        public void CloseAllOpenReplenismentOrders(List<string> storLocCodes)
        {
            var values = new List<object> { REPLENISH };
            string orders = "SELECT [DocEntry] FROM [TORDENIA_MOHE] WHERE [MoveOrderType] = @p0 AND [MoveOrderStatus] = 'N'";
            if (storLocCodes != null && storLocCodes.Count > 0)
            {
                values.AddRange(storLocCodes);
                orders += " AND [DocEntry] IN (SELECT [DocEntry] FROM [TORDENIA_MOLI] WHERE [DestinationStorageLocationCode] IN (" +
                    string.Join(", ", storLocCodes.Select((code, i) => "@p" + (i + 1))) + "))";
            }
            Execute($"UPDATE [TORDENIA_MOLI] SET [MoveOrderLineStatus] = 'C' WHERE [MoveOrderLineStatus] = 'N' AND [DocEntry] IN ({orders})", values.ToArray());
            Execute($"UPDATE [TORDENIA_MOHE] SET [MoveOrderStatus] = 'C' WHERE [DocEntry] IN ({orders})", values.ToArray());
        }

        /// <summary>Closes the open replenish orders that have no open line with a quantity left.</summary>
        public void CloseVoidReplenismentOrders()
        {
            Execute("UPDATE [TORDENIA_MOHE] SET [MoveOrderStatus] = 'C' WHERE [MoveOrderType] = @p0 AND [MoveOrderStatus] = 'N'" +
                " AND NOT EXISTS (SELECT 1 FROM [TORDENIA_MOLI] WHERE [TORDENIA_MOLI].[DocEntry] = [TORDENIA_MOHE].[DocEntry] AND [MoveOrderLineStatus] = 'N' AND [Quantity] > 0)", REPLENISH);
        }
    }

    // ---- ERP documents ----

    public class TordeniaPurchaseOrderProvider : SboProvider<TordeniaPurchaseOrder>
    {
        public TordeniaPurchaseOrderProvider(TordeniaDbConnection conn) : base(conn) { }

        public TordeniaPurchaseOrderLine GetNewAddedDocumentLine(TordeniaPurchaseOrder order) => (TordeniaPurchaseOrderLine)GetNewAddedLineObject(order);

        /// <summary>Adds the order and its lines, then the lines' user fields; returns the new DocEntry.</summary>
        public override int AddBO(TordeniaPurchaseOrder order)
        {
            int docEntry = base.AddBO(order);
            SaveUserFields(order);
            return docEntry;
        }

        public override void UpdateBO(TordeniaPurchaseOrder order, bool checkConcurrency = false, bool fromService = false)
        {
            base.UpdateBO(order, checkConcurrency, fromService);
            SaveUserFields(order);
        }

        private void SaveUserFields(TordeniaPurchaseOrder order)
        {
            foreach (TordeniaPurchaseOrderLine line in order.Lines)
                foreach (var field in line.UserFieldValues)
                    Execute($"UPDATE [POR1] SET [{field.Key}] = @p0 WHERE [DocEntry] = @p1 AND [LineNum] = @p2", field.Value, order.DocEntry, line.LineNum);
        }
    }

    public class TordeniaIncomingPaymentProvider : SboProvider<TordeniaIncomingPayment>
    {
        public TordeniaIncomingPaymentProvider(TordeniaDbConnection conn) : base(conn) { }

        public TordeniaIncomingPaymentInvoiceLine GetNewAddedInvoiceLine(TordeniaIncomingPayment payment) =>
            (TordeniaIncomingPaymentInvoiceLine)GetNewAddedLineObject(payment);
    }

    public class TordeniaSalesOrderProvider : SboProvider
    {
        public TordeniaSalesOrderProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>
        /// Adds a sales order from its data in one transaction: ORDR (payment terms and language looked up by name),
        /// its addresses in RDR12, its lines in RDR1 with batch and best-before date (yyyyMMdd) in the line fields the
        /// WMS keeps them in, and the user fields of header and lines in their columns. Returns the new DocEntry.
        /// </summary>
        public int ImportSalesOrderData(SboSalesOrderData data)
        {
            using (var scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                Execute("INSERT INTO [ORDR] ([CardCode], [CardName], [NumAtCard], [DocDate], [DocDueDate], [Comments], [LicTradNum], [TrnspCode], [CntctCode], [PartSupply], [PickRmrk], [GroupNum], [LangCode], [DocStatus])" +
                    " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, (SELECT [GroupNum] FROM [OCTG] WHERE [PymntGroup] = @p11), (SELECT [Code] FROM [OLNG] WHERE [ShortName] = @p12), 'O')",
                    data.CardCode, data.ShipTo.CardName, data.NumAtCard, DateTime.Today, data.DocDueDate, data.Comments, data.FederalTaxID,
                    data.TransportCode == -1 ? (int?)null : data.TransportCode, data.ContactPersonCode, data.AllowMultipleDeliveries, data.PickPackRemarks, data.PaymentTerms, data.LanguageShortName);
                int docEntry = Convert.ToInt32(Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
                Execute("UPDATE [ORDR] SET [DocNum] = [DocEntry] WHERE [DocEntry] = @p0", docEntry);
                SaveUserFields("ORDR", data.UserFields, docEntry, null);
                Execute("INSERT INTO [RDR12] ([DocEntry], [StreetS], [ZipCodeS], [CityS], [CountryS], [ContactS], [StreetB], [ZipCodeB], [CityB], [CountryB], [CardNameB], [ContactB])" +
                    " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)", docEntry,
                    data.ShipTo.Street, data.ShipTo.PostalCode, data.ShipTo.City, data.ShipTo.CountryCode, data.ShipTo.ContactName,
                    data.BillTo.Street, data.BillTo.PostalCode, data.BillTo.City, data.BillTo.CountryCode, data.BillTo.CardName, data.BillTo.ContactName);
                int lineNum = 0;
                foreach (SboSalesOrderLineData line in data.Lines)
                {
                    Execute("INSERT INTO [RDR1] ([DocEntry], [LineNum], [ItemCode], [WhsCode], [unitMsr], [Quantity], [PriceBefDi], [DiscPrcnt], [VatGroup], [FreeTxt], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [LineStatus], [OpenQty], [ShipDate])" +
                        " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, 'O', @p5, @p12)",
                        docEntry, lineNum, line.ItemCode, line.WarehouseCode, line.Uom, line.Quantity, line.UnitPrice, line.DiscPct, line.VatCode, line.FreeText,
                        line.BatchNumber, line.BestBeforeDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture), data.DocDueDate);
                    SaveUserFields("RDR1", line.UserFields, docEntry, lineNum++);
                }
                scope.Complete();
                return docEntry;
            }
        }

        /// <summary>Each user field into its column of the document's row (or line's row); an unknown field fails as in the ERP.</summary>
        private void SaveUserFields(string table, TordeniaDictionary<string, object> userFields, int docEntry, int? lineNum)
        {
            foreach (var field in userFields)
                Execute($"UPDATE [{table}] SET [{field.Key}] = @p0 WHERE [DocEntry] = @p1" + (lineNum == null ? "" : " AND [LineNum] = @p2"),
                    new[] { field.Value, docEntry, lineNum }.Take(lineNum == null ? 2 : 3).ToArray());
        }
    }

    // ---- Items, batches and serial numbers ----

    /// <summary>How an item is tracked (columns of the item table, Y/N).</summary>
    [SboTableDefinition("OITM")]
    public class TordeniaItemInfo
    {
        [SboColumnDefinition("ItemCode")] public string ItemCode { get; set; }
        [SboColumnDefinition("HasBatchNumber")] public bool HasBatchnumber { get; set; }
        [SboColumnDefinition("HasSecondBatchNumber")] public bool HasSecondBatchNumber { get; set; }
        [SboColumnDefinition("HasBestBeforeDate")] public bool HasBestBeforeDate { get; set; }
        [SboColumnDefinition("HasSapSerialNumber")] public bool HasSAPSerialNumber { get; set; }
        [SboColumnDefinition("HasSerialNumber")] public bool HasSerialNumber { get; set; }
        [SboColumnDefinition("TrackLocationSerialNumber")] public bool TrackLocationSerialNumber { get; set; }
    }

    public class TordeniaItemAllConnectionsProvider : SboProvider
    {
        private const int QUANTITY_DECIMALS = 6;

        private readonly Dictionary<string, TordeniaItemInfo> m_cache = new Dictionary<string, TordeniaItemInfo>();

        public TordeniaItemAllConnectionsProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>The item's tracking info (read once per provider); null for an unknown item.</summary>
        public TordeniaItemInfo GetCachedItemInfo(string itemCode)
        {
            TordeniaItemInfo info;
            if (!m_cache.TryGetValue(itemCode, out info))
                m_cache[itemCode] = info = QueryBOs<TordeniaItemInfo>("SELECT * FROM [OITM] WHERE [ItemCode] = @p0", itemCode).FirstOrDefault();
            return info;
        }

        /// <summary>The tracking info of each known item among the codes, by item code.</summary>
        public TordeniaDictionary<string, TordeniaItemInfo> GetItemInfosInDictionary(Collection<string> itemCodes)
        {
            var result = new TordeniaDictionary<string, TordeniaItemInfo>();
            foreach (string itemCode in itemCodes.Distinct())
            {
                TordeniaItemInfo info = GetCachedItemInfo(itemCode);
                if (info != null)
                    result[itemCode] = info;
            }
            return result;
        }

        /// <summary>The quantity rounded to the decimals quantities are kept in.</summary>
        public double RoundQuantity(string itemCode, double quantity) => Math.Round(quantity, QUANTITY_DECIMALS);
    }

    /// <summary>Batches: the item transactional info rows (TORDENIA_ITRI).</summary>
    public class TordeniaItemTransactionalInfoProvider : SboProvider
    {
        public TordeniaItemTransactionalInfoProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>The key of the item's batch with these numbers and best-before date (null matches only null); null when there is none.</summary>
        public int? GetItemTransactionalInfoKey(string itemCode, string batchNumber, string batchNumber2, DateTime? bestBeforeDate)
        {
            var filter = new SboQueryFilter()
                .Equal("[ItemCode]", itemCode)
                .Equal("[BatchNumber]", string.IsNullOrEmpty(batchNumber) ? null : batchNumber)
                .Equal("[InternalBatchNumber]", string.IsNullOrEmpty(batchNumber2) ? null : batchNumber2);
            if (bestBeforeDate == null)
                filter.Condition("[BestBeforeDate] IS NULL");
            else
                filter.Equal("date([BestBeforeDate])", bestBeforeDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return SystemInt32Convertor.ObjectToIntOrNull(Scalar($"SELECT [InternalKey] FROM [TORDENIA_ITRI]{filter.Where} ORDER BY [InternalKey]", filter.Values));
        }
    }

    /// <summary>Serial numbers (TORDENIA_SERIAL_NUMBER: one row per item and serial number, InStock Y/N).</summary>
    public class TordeniaSerialNumberProvider : SboProvider
    {
        public TordeniaSerialNumberProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>The host's config SN_UPPER: serial numbers are always entered in upper case.</summary>
        public bool AllwaysEnterInUppercase() => new TordeniaConfigProvider(Connection).GetBO("SN_UPPER")?.ConfigValue == "Y";

        /// <summary>The serial numbers among the given ones that the item already has in stock; null when there are none.</summary>
        public Collection<string> IsSerialNumberAllowed(string baseType, int? baseEntry, int? baseLine, Collection<string> serialNumbers, int? itemTransactionalInfoKey,
            bool checkInStock, string tordeniaWhsCode, string zoneCode, string storLocCode, string qualityStatusCode, string batchNumber, DateTime? bestBeforeDate,
            string itemCode, int? logisticUnitIdentKey, string ownerCode, string information)
        {
            var filter = new SboQueryFilter().Equal("[ItemCode]", itemCode).In("[SerialNumber]", serialNumbers.Cast<object>());
            if (checkInStock)
                filter.Condition("[InStock] = 'Y'");
            var found = new Collection<string>();
            using (ISboRecordset rs = Query($"SELECT [SerialNumber] FROM [TORDENIA_SERIAL_NUMBER]{filter.Where} ORDER BY [SerialNumber]", filter.Values))
                for (; !rs.EoF; rs.MoveNext())
                    found.Add(rs.GetTypedValue<string>("SerialNumber"));
            return found.Count == 0 ? null : found;
        }

        /// <summary>
        /// The key of each serial number of the item; one that does not exist yet is added when create is set. With
        /// putInStock the serial numbers are marked in stock on the given batch key and logistic unit.
        /// </summary>
        public TordeniaDictionary<string, SerialNumberDetails> GetCreateSerialNumberKeyList(string itemCode, Collection<SerialNumberInfo> serialNumbers, int? itemTransactionalInfoKey,
            bool create, bool putInStock, int? logisticUnitIdentKey, string tordeniaWhsCode, string storLocCode)
        {
            var result = new TordeniaDictionary<string, SerialNumberDetails>();
            foreach (SerialNumberInfo info in serialNumbers)
            {
                int? key = SystemInt32Convertor.ObjectToIntOrNull(Scalar("SELECT [InternalKey] FROM [TORDENIA_SERIAL_NUMBER] WHERE [ItemCode] = @p0 AND [SerialNumber] = @p1", itemCode, info.SerialNumber));
                if (key == null)
                {
                    if (!create)
                        continue;
                    Execute("INSERT INTO [TORDENIA_SERIAL_NUMBER] ([SerialNumber], [ItemCode], [ItemTransactionalInfoKey], [LogUnitIdentKey], [Information1], [Information2], [InStock])" +
                        " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                        info.SerialNumber, itemCode, itemTransactionalInfoKey, logisticUnitIdentKey, info.Information1, info.Information2, putInStock);
                    key = SystemInt32Convertor.ObjectToIntOrNull(Scalar("SELECT last_insert_rowid()"));
                }
                else if (putInStock)
                {
                    Execute("UPDATE [TORDENIA_SERIAL_NUMBER] SET [ItemTransactionalInfoKey] = @p0, [LogUnitIdentKey] = @p1, [InStock] = @p2 WHERE [InternalKey] = @p3",
                        itemTransactionalInfoKey, logisticUnitIdentKey, true, key);
                }
                result[info.SerialNumber] = new SerialNumberDetails { SerialNumber = info.SerialNumber, TordeniaInternalKey = key.Value };
            }
            return result;
        }

        /// <summary>Told that the serial numbers were added by a document; the stand-in keeps no history of it.</summary>
        public void SerialNumbersAdded(Collection<string> serialNumbers, DocumentRef document)
        {
        }
    }

    /// <summary>A serial number with its key, as the serial-number provider gives it.</summary>
    public class SerialNumberDetails
    {
        public string SerialNumber { get; set; }
        public int TordeniaInternalKey { get; set; }
    }

    public class TordeniaSerialNumberLinkToDocumentProvider : TordeniaDataInternalKeyProvider<TordeniaSerialNumberLinkToDocument>
    {
        public TordeniaSerialNumberLinkToDocumentProvider(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>The serial numbers linked to a document (to one of its lines when baseLine is given), with their batch.</summary>
        public SerialNumberInfoList GetSerialNumbersInfoLinkedToDocument(string objType, int docEntry, int? baseLine = null)
        {
            var filter = new SboQueryFilter().Equal("[l].[BaseType]", objType).Equal("[l].[BaseEntry]", docEntry);
            if (baseLine != null)
                filter.Equal("[l].[BaseLine]", baseLine);
            var result = new SerialNumberInfoList();
            string sql = "SELECT [s].[SerialNumber], [s].[ItemCode], [l].[BaseType], [l].[BaseEntry], [l].[BaseLine], [s].[ItemTransactionalInfoKey]," +
                " [s].[LogUnitIdentKey], [s].[Information1], [s].[Information2], [i].[BatchNumber], [i].[InternalBatchNumber], [i].[BestBeforeDate]" +
                " FROM [TORDENIA_SERIAL_NUMBER_LINK] [l] INNER JOIN [TORDENIA_SERIAL_NUMBER] [s] ON [s].[InternalKey] = [l].[SerialKey]" +
                " LEFT JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [s].[ItemTransactionalInfoKey]" +
                filter.Where + " ORDER BY [l].[BaseLine], [s].[SerialNumber]";
            using (ISboRecordset rs = Query(sql, filter.Values))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    result.FullList.Add(new SerialNumberInfo
                    {
                        SerialNumber = rs.GetTypedValue<string>("SerialNumber"),
                        ItemCode = rs.GetTypedValue<string>("ItemCode"),
                        BaseType = rs.GetTypedValue<string>("BaseType"),
                        BaseEntry = rs.GetTypedValue<int>("BaseEntry"),
                        BaseLine = rs.GetTypedValue<int?>("BaseLine"),
                        ItriKey = rs.GetTypedValue<int?>("ItemTransactionalInfoKey"),
                        LUID = rs.GetTypedValue<int?>("LogUnitIdentKey"),
                        Information1 = rs.GetTypedValue<string>("Information1"),
                        Information2 = rs.GetTypedValue<string>("Information2"),
                        BatchNumber = rs.GetTypedValue<string>("BatchNumber"),
                        BatchNumber2 = rs.GetTypedValue<string>("InternalBatchNumber"),
                        BestBeforeDate = rs.GetTypedValue<DateTime?>("BestBeforeDate"),
                    });
                }
            }
            return result;
        }
    }
}
