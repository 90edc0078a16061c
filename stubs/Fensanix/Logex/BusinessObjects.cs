// Stand-in of the maker's framework: the WMS business objects, their enums, table definitions and convertors.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Generics;
using Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Logex.Data.SearchObjects;

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Generics
{
    /// <summary>A document keyed by DocEntry whose lines are kept in their own table.</summary>
    public abstract class SboDocument<TLine> : SboBusinessObject where TLine : SboDocumentLine, new()
    {
        [SboColumnDefinition("DocEntry")]
        public int DocEntry { get; set; }

        public Collection<TLine> Lines { get; } = new Collection<TLine>();
    }

    /// <summary>A line of a document: the document's DocEntry and the line's number.</summary>
    public abstract class SboDocumentLine
    {
        [SboColumnDefinition("DocEntry")]
        public int DocEntry { get; set; }

        [SboColumnDefinition("LineNum")]
        public int LineNum { get; set; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public enum SboPaymentDocType
    {
        Customer,
    }
}

namespace Fensanix.Foundation.Data.Sbo
{
    /// <summary>Quantities compared and added with a small tolerance, as stored quantities are doubles.</summary>
    public static class SboQuantity
    {
        private const int DECIMALS = 6;
        private const double TOLERANCE = 0.000001;

        public static double Add(double quantity1, double quantity2) => Math.Round(quantity1 + quantity2, DECIMALS);

        /// <summary>0 when equal within the tolerance, -1 when the first is smaller, 1 when it is larger.</summary>
        public static int Compare(double quantity1, double quantity2)
        {
            double difference = quantity1 - quantity2;
            if (Math.Abs(difference) < TOLERANCE)
                return 0;
            return difference < 0 ? -1 : 1;
        }
    }
}

namespace Fensanix.Foundation.Collections
{
    /// <summary>A collection that disposes the items it holds when it is disposed.</summary>
    public class CollectionWithDispose<T> : Collection<T>, IDisposable
    {
        public CollectionWithDispose() { }
        public CollectionWithDispose(IList<T> items) : base(items) { }

        public void Dispose()
        {
            foreach (T item in this)
                (item as IDisposable)?.Dispose();
        }
    }
}

namespace Fensanix.Foundation.Convertors
{
    /// <summary>Turns a stored text value into the typed value of a config or parameter.</summary>
    public interface IConvertor
    {
        object ConvertStringToObject(string value);
    }

    public static class SystemInt32Convertor
    {
        /// <summary>The value as an int; null for null, DBNull, empty or unreadable text.</summary>
        public static int? ObjectToIntOrNull(object value)
        {
            if (value == null || value is DBNull)
                return null;
            if (value is int i)
                return i;
            int result;
            if (value is string s)
                return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (int?)null;
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }
    }
}

namespace Fensanix.Foundation.Data
{
    public static class Convertor
    {
        /// <summary>The value as an int; null for null, DBNull, empty or unreadable text.</summary>
        public static int? ConvertToInt32Nullable(object value) => Fensanix.Foundation.Convertors.SystemInt32Convertor.ObjectToIntOrNull(value);
    }
}

namespace Fensanix.Sbo.Logex.Data.BusinessObjects.Definitions.Tables
{
    /// <summary>The business-partner table, extended by the project with its user fields.</summary>
    public class TordeniaBusinessPartnerTable
    {
        public const string NAME = "OCRD";

        public class Columns
        {
        }
    }

    /// <summary>The WMS table of inventory lockings (reservations of stock for a document line).</summary>
    public class TordeniaInventoryLockingDetailTable
    {
        public const string NAME = "TORDENIA_INLD";

        public class Columns
        {
        }
    }

    /// <summary>The WMS table of logistic units (pallets and boxes).</summary>
    public class TordeniaLogisticUnitIDTable
    {
        public const string NAME = "TORDENIA_LUID";

        public class Columns
        {
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.BusinessObjects.Convertors
{
    public static class TordeniaFreeStockOrderByConvertor
    {
        /// <summary>The ordering named by the parameter value; the fallback when it is empty or names none.</summary>
        public static FreeStockOrderBy GetFreeStockOrderByParam(string value, FreeStockOrderBy fallback)
        {
            FreeStockOrderBy result;
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value.Trim(), true, out result) && Enum.IsDefined(typeof(FreeStockOrderBy), result))
                return result;
            return fallback;
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.BusinessObjects
{
    /// <summary>
    /// The stored code of an enum value: the first name declared for it, so that a value with two spellings is
    /// always stored the same way.
    /// </summary>
    internal static class TordeniaEnumCodes
    {
        public static string Code<T>(T value) where T : struct
        {
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (Equals(field.GetValue(null), value))
                    return field.Name;
            return value.ToString();
        }

        public static T Parse<T>(string code) where T : struct =>
            string.IsNullOrEmpty(code) ? default(T) : (T)Enum.Parse(typeof(T), code);
    }

    /// <summary>The value of an extension parameter as the host hands it to an extension.</summary>
    public class TordeniaParameterValue
    {
        public string Code { get; set; }
        public string ConvertorCode { get; set; }
        /// <summary>The value as its convertor gives it, or the stored text.</summary>
        public object Value { get; set; }
    }

    // ---- Interface monitor: one row per interfaced document, with a line per attempt ----

    public enum TordeniaInterfaceMonitorStatus
    {
        VA,
        OK,
        ER,
        InProgress = VA,
        Ok = OK,
        NotProcessed = ER,
    }

    public enum TordeniaInterfaceMonitorDirection
    {
        OUT,
        Outbound = OUT,
    }

    public enum TordeniaInterfaceMonitorProcessType
    {
        END_P,
        ER,
        Export = END_P,
        Error = ER,
    }

    [SboTableDefinition("TORDENIA_INTF_MONITOR")]
    public class TordeniaInterfaceMonitor : SboDocument<TordeniaInterfaceMonitorLine>
    {
        [SboColumnDefinition("InterfaceStatus")]
        public string InterfaceStatusCode { get; set; } = TordeniaEnumCodes.Code(TordeniaInterfaceMonitorStatus.VA);

        public TordeniaInterfaceMonitorStatus InterfaceStatus
        {
            get { return TordeniaEnumCodes.Parse<TordeniaInterfaceMonitorStatus>(InterfaceStatusCode); }
            set { InterfaceStatusCode = TordeniaEnumCodes.Code(value); }
        }

        [SboColumnDefinition("Direction")]
        public string DirectionCode { get; set; } = TordeniaEnumCodes.Code(TordeniaInterfaceMonitorDirection.OUT);

        public TordeniaInterfaceMonitorDirection Direction
        {
            get { return TordeniaEnumCodes.Parse<TordeniaInterfaceMonitorDirection>(DirectionCode); }
            set { DirectionCode = TordeniaEnumCodes.Code(value); }
        }

        [SboColumnDefinition("InterfaceTypeCode")] public string InterfaceTypeCode { get; set; }
        [SboColumnDefinition("LinkedDocEntry")] public int LinkedDocEntry { get; set; }
        [SboColumnDefinition("NumberOfRetries")] public int NumberOfRetries { get; set; }
        [SboColumnDefinition("FileName")] public string FileName { get; set; }
    }

    [SboTableDefinition("TORDENIA_INTF_MONITOR_LINE")]
    public class TordeniaInterfaceMonitorLine : SboDocumentLine
    {
        [SboColumnDefinition("CreateDateTime")] public DateTime CreateDateTime { get; set; }

        [SboColumnDefinition("ProcessType")]
        public string ProcessTypeCode { get; set; } = TordeniaEnumCodes.Code(TordeniaInterfaceMonitorProcessType.END_P);

        public TordeniaInterfaceMonitorProcessType ProcessType
        {
            get { return TordeniaEnumCodes.Parse<TordeniaInterfaceMonitorProcessType>(ProcessTypeCode); }
            set { ProcessTypeCode = TordeniaEnumCodes.Code(value); }
        }

        [SboColumnDefinition("Message")] public string Message { get; set; }
    }

    // ---- Inventory locking: stock reserved for a document line ----

    public enum TordeniaInventoryLockingLevel
    {
        ItemQuantity,
        Specified,
    }

    [SboTableDefinition(TordeniaInventoryLockingDetailTable.NAME)]
    public class TordeniaInventoryLockingDetail : TordeniaDataInternalKey
    {
        [SboColumnDefinition("BaseType")] public string BaseType { get; set; }
        [SboColumnDefinition("BaseEntry")] public int BaseEntry { get; set; }
        [SboColumnDefinition("BaseLine")] public int BaseLine { get; set; }
        [SboColumnDefinition("CardCode")] public string CardCode { get; set; }
        [SboColumnDefinition("CardName")] public string CardName { get; set; }
        [SboColumnDefinition("InventoryLockingLevel")] public TordeniaInventoryLockingLevel InventoryLockingLevel { get; set; }
        [SboColumnDefinition("InventoryLockStatusCode")] public string InventoryLockStatusCode { get; set; }
        [SboColumnDefinition("ItemCode")] public string ItemCode { get; set; }
        [SboColumnDefinition("ItemTransactionalInfoKey")] public int? ItemTransactionalInfoKey { get; set; }
        [SboColumnDefinition("LogUnitIdentKey")] public int? LogisticUnitIdentKey { get; set; }
        [SboColumnDefinition("TordeniaWhsCode")] public string TordeniaWhsCode { get; set; }
        [SboColumnDefinition("QualityStatusCode")] public string QualityStatusCode { get; set; }
        [SboColumnDefinition("Quantity")] public double Quantity { get; set; }
    }

    // ---- Move: stock moved between locations, logistic units or quality statuses ----

    [SboTableDefinition("TORDENIA_MVHE")]
    public class TordeniaMove : SboDocument<TordeniaMoveLine>
    {
        [SboColumnDefinition("DocDate")] public DateTime DocDate { get; set; } = DateTime.Today;
    }

    [SboTableDefinition("TORDENIA_MVLI")]
    public class TordeniaMoveLine : SboDocumentLine
    {
        [SboColumnDefinition("ItemCode")] public string ItemCode { get; set; }
        [SboColumnDefinition("Quantity")] public double Quantity { get; set; }
        [SboColumnDefinition("QuantityPerUom")] public double QuantityPerUom { get; set; }
        [SboColumnDefinition("Uom")] public string Uom { get; set; }
        [SboColumnDefinition("ItemTransactionalInfoKey")] public int? ItemTransactionalInfoKey { get; set; }
        [SboColumnDefinition("SrcQualityStatusCode")] public string SourceQualityStatusCode { get; set; }
        [SboColumnDefinition("SrcLogUnitIdentKey")] public int? SourceLogisticUnitIdentKey { get; set; }
        [SboColumnDefinition("SrcStorLocCode")] public string SourceStorageLocationCode { get; set; }
        [SboColumnDefinition("DestQualityStatusCode")] public string DestinationQualityStatusCode { get; set; }
        [SboColumnDefinition("DestLogUnitIdentKey")] public int? DestinationLogisticUnitIdentKey { get; set; }
        [SboColumnDefinition("DestStorLocCode")] public string DestinationStorageLocationCode { get; set; }
        [SboColumnDefinition("ReasonCode")] public string ReasonCode { get; set; }
        [SboColumnDefinition("ReasonFreeText")] public string ReasonFreeText { get; set; }
    }

    // ---- Move order: an order to move stock, e.g. to replenish a pick location ----

    /// <summary>N: new, not picked yet; C: closed.</summary>
    public enum TordeniaMoveOrderStatus
    {
        N,
        C,
    }

    public enum TordeniaMoveOrderType
    {
        MoveOrderStorageLocationReplenish,
    }

    [SboTableDefinition("TORDENIA_MOHE")]
    public class TordeniaMoveOrder : SboDocument<TordeniaMoveOrderLine>
    {
        [SboColumnDefinition("DueDate")] public DateTime DueDate { get; set; }
        [SboColumnDefinition("MoveOrderStatus")] public TordeniaMoveOrderStatus MoveOrderStatus { get; set; }
        [SboColumnDefinition("MoveOrderType")] public TordeniaMoveOrderType MoveOrderType { get; set; }
        [SboColumnDefinition("Priority")] public int Priority { get; set; }
        [SboColumnDefinition("FromTordeniaWhsCode")] public string FromTordeniaWhsCode { get; set; }
        [SboColumnDefinition("ToTordeniaWhsCode")] public string ToTordeniaWhsCode { get; set; }
    }

    [SboTableDefinition("TORDENIA_MOLI")]
    public class TordeniaMoveOrderLine : SboDocumentLine
    {
        [SboColumnDefinition("MoveOrderLineStatus")] public TordeniaMoveOrderStatus MoveOrderLineStatus { get; set; }
        [SboColumnDefinition("ItemCode")] public string ItemCode { get; set; }
        [SboColumnDefinition("ItemDescription")] public string ItemDescription { get; set; }
        [SboColumnDefinition("QualityStatusCode")] public string QualityStatusCode { get; set; }
        [SboColumnDefinition("Quantity")] public double Quantity { get; set; }
        [SboColumnDefinition("Uom")] public string Uom { get; set; }
        [SboColumnDefinition("QuantityPerUom")] public double QuantityPerUom { get; set; }
        [SboColumnDefinition("ItemTransactionalInfoKey")] public int? ItemTransactionalInfoKey { get; set; }
        [SboColumnDefinition("SourceStorageLocationCode")] public string SourceStorageLocationCode { get; set; }
        [SboColumnDefinition("SourceLogisticUnitIdentKey")] public int? SourceLogisticUnitIdentKey { get; set; }
        [SboColumnDefinition("DestinationStorageLocationCode")] public string DestinationStorageLocationCode { get; set; }
        [SboColumnDefinition("DestinationLogisticUnitIdentKey")] public int? DestinationLogisticUnitIdentKey { get; set; }
    }

    /// <summary>A move-order priority; the default one is given to new orders.</summary>
    [SboTableDefinition("TORDENIA_PRIORITY")]
    public class TordeniaPriority : SboBusinessObject
    {
        [SboColumnDefinition("Code")] public string Code { get; set; }
        [SboColumnDefinition("Sequence")] public int Sequence { get; set; }
        [SboColumnDefinition("IsDefault")] public bool IsDefault { get; set; }
    }

    // ---- Purchase order (ERP document) ----

    [SboTableDefinition("OPOR")]
    public class TordeniaPurchaseOrder : SboDocument<TordeniaPurchaseOrderLine>
    {
        [SboColumnDefinition("CardCode")] public string CardCode { get; set; }
        [SboColumnDefinition("NumAtCard")] public string NumAtCard { get; set; }
        [SboColumnDefinition("DocDueDate")] public DateTime DocDueDate { get; set; }
        [SboColumnDefinition("Comments")] public string Comments { get; set; }
        /// <summary>The order came in through an interface file.</summary>
        [SboColumnDefinition("IsInterfaced")] public bool IsInterfaced { get; set; }
    }

    [SboTableDefinition("POR1")]
    public class TordeniaPurchaseOrderLine : SboDocumentLine
    {
        private readonly Dictionary<string, object> m_userFields = new Dictionary<string, object>();

        [SboColumnDefinition("ItemCode")] public string ItemCode { get; set; }
        [SboColumnDefinition("Quantity")] public double Quantity { get; set; }
        [SboColumnDefinition("WhsCode")] public string WarehouseCode { get; set; }
        [SboColumnDefinition("U_TORDENIA_BATC")] public string TordeniaBatchNumber1 { get; set; }
        /// <summary>The best-before date as the interface file gives it (text).</summary>
        [SboColumnDefinition("U_TORDENIA_BBDT")] public string BestBeforeDate { get; set; }
        [SboColumnDefinition("U_TORDENIA_SENU")] public string TordeniaSerialNumber { get; set; }

        /// <summary>A user field of the line (column name with its U_ prefix); saved into that column of POR1.</summary>
        public object this[string userFieldName]
        {
            get { object value; return m_userFields.TryGetValue(userFieldName, out value) ? value : null; }
            set { m_userFields[userFieldName] = value; }
        }

        public IEnumerable<KeyValuePair<string, object>> UserFieldValues => m_userFields.ToList();
    }

    // ---- Incoming payment (ERP document) with the invoices it pays ----

    [SboTableDefinition("ORCT")]
    public class TordeniaIncomingPayment : SboDocument<TordeniaIncomingPaymentInvoiceLine>
    {
        [SboColumnDefinition("DocType")] public SboPaymentDocType DocType { get; set; }
        [SboColumnDefinition("CardCode")] public string CardCode { get; set; }
        [SboColumnDefinition("CardName")] public string CardName { get; set; }
        [SboColumnDefinition("DocDate")] public DateTime DocDate { get; set; }
        [SboColumnDefinition("DocCurrency")] public string DocCurrency { get; set; }
        [SboColumnDefinition("TransferDate")] public DateTime TransferDate { get; set; }
        [SboColumnDefinition("TransferSum")] public double TransferSum { get; set; }
        [SboColumnDefinition("TransferReference")] public string TransferReference { get; set; }
    }

    [SboTableDefinition("RCT2")]
    public class TordeniaIncomingPaymentInvoiceLine : SboDocumentLine
    {
    }

    // ---- Serial numbers linked to document lines ----

    [SboTableDefinition("TORDENIA_SERIAL_NUMBER_LINK")]
    public class TordeniaSerialNumberLinkToDocument : TordeniaDataInternalKey
    {
        [SboColumnDefinition("SerialKey")] public int SerialKey { get; set; }
        [SboColumnDefinition("BaseType")] public string BaseType { get; set; }
        [SboColumnDefinition("BaseEntry")] public int BaseEntry { get; set; }
        [SboColumnDefinition("BaseLine")] public int? BaseLine { get; set; }
    }
}
