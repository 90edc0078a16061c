// Stand-in of the maker's framework: the data objects the interfaces exchange (documents, lines, addresses, serial numbers, document references).
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Fensanix.Foundation.Collections;

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    /// <summary>One serial number and the document line it is linked to.</summary>
    public class SerialNumberInfo
    {
        public string SerialNumber { get; set; }
        public string ItemCode { get; set; }
        public string BaseType { get; set; }
        public int BaseEntry { get; set; }
        public int? BaseLine { get; set; }
        public int? ItriKey { get; set; }
        public string BatchNumber { get; set; }
        public string BatchNumber2 { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public int? LUID { get; set; }
        public string Information1 { get; set; }
        public string Information2 { get; set; }
    }

    /// <summary>What a serial-number lookup returns.</summary>
    public class SerialNumberInfoList
    {
        public SerialNumberInfoList()
        {
            FullList = new Collection<SerialNumberInfo>();
        }

        public Collection<SerialNumberInfo> FullList { get; set; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.DataObjects
{
    /// <summary>Names one document: its object type and key.</summary>
    public class DocumentRef
    {
        public DocumentRef(string objType, int docEntry)
        {
            ObjType = objType;
            DocEntry = docEntry;
        }

        public string ObjType { get; private set; }
        public int DocEntry { get; private set; }
    }
}

namespace Fensanix.Sbo.Logex.Data.DataObjects.Interfacing
{
    /// <summary>An address on a document (ship-to or bill-to).</summary>
    public class SboDocumentAddressData
    {
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string ContactName { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
    }

    /// <summary>An address of a business partner.</summary>
    public class SboBusinessPartnerAddressData
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
    }

    /// <summary>A WMS detail of a document line (one logistic unit).</summary>
    public class TordeniaDocumentLineData
    {
        public int? LUID { get; set; }
    }

    // ---- sales order ----

    public class SboSalesOrderData
    {
        public SboSalesOrderData()
        {
            Lines = new Collection<SboSalesOrderLineData>();
            UserFields = new TordeniaDictionary<string, object>();
            ShipTo = new SboDocumentAddressData();
            BillTo = new SboDocumentAddressData();
            DataExport = new SboSalesOrderDataExport(this);
            TransportCode = -1;
        }

        public int DocEntry { get; set; }
        public int DocNum { get; set; }
        public string CardCode { get; set; }
        public string NumAtCard { get; set; }
        public DateTime? DocDate { get; set; }
        public DateTime? DocDueDate { get; set; }
        public string Comments { get; set; }
        public string FederalTaxID { get; set; }
        public string LanguageShortName { get; set; }
        public string PaymentTerms { get; set; }
        public string PickPackRemarks { get; set; }
        /// <summary>Shipping type code; -1 means none.</summary>
        public int TransportCode { get; set; }
        public int? ContactPersonCode { get; set; }
        public bool AllowMultipleDeliveries { get; set; }
        public bool ManagedBP { get; set; }
        public SboDocumentAddressData ShipTo { get; set; }
        public SboDocumentAddressData BillTo { get; set; }
        public TordeniaDictionary<string, object> UserFields { get; set; }
        public Collection<SboSalesOrderLineData> Lines { get; set; }
        public SboSalesOrderDataExport DataExport { get; private set; }
    }

    /// <summary>Order totals for an export, computed from the lines when read.</summary>
    public class SboSalesOrderDataExport
    {
        private readonly SboSalesOrderData m_order;

        public SboSalesOrderDataExport(SboSalesOrderData order)
        {
            m_order = order;
        }

        public double TotalExcl
        {
            get { return m_order.Lines.Sum(l => l.DataExport.LineTotal); }
        }

        public double TotalDiscount
        {
            get { return m_order.Lines.Sum(l => l.UnitPrice * l.Quantity - l.DataExport.LineTotal); }
        }

        public double TotalVAT
        {
            get { return m_order.Lines.Sum(l => l.DataExport.LineVAT); }
        }

        public double TotalIncl
        {
            get { return TotalExcl + TotalVAT; }
        }
    }

    public class SboSalesOrderLineData
    {
        public SboSalesOrderLineData()
        {
            UserFields = new TordeniaDictionary<string, object>();
            SerialNumbers = new Collection<string>();
            DataExport = new SboSalesOrderLineDataExport(this);
        }

        public int LineNr { get; set; }
        public string ItemCode { get; set; }
        public string ItemDescr { get; set; }
        public string WarehouseCode { get; set; }
        public string Uom { get; set; }
        public double Quantity { get; set; }
        public double UnitPrice { get; set; }
        public double DiscPct { get; set; }
        public string VatCode { get; set; }
        public double VatPct { get; set; }
        public string BatchNumber { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public string FreeText { get; set; }
        public Collection<string> SerialNumbers { get; set; }
        public TordeniaDictionary<string, object> UserFields { get; set; }
        public SboSalesOrderLineDataExport DataExport { get; private set; }
    }

    /// <summary>Line amounts for an export, computed from the line when read.</summary>
    public class SboSalesOrderLineDataExport
    {
        private readonly SboSalesOrderLineData m_line;

        public SboSalesOrderLineDataExport(SboSalesOrderLineData line)
        {
            m_line = line;
        }

        /// <summary>The line's discount percentage (as the invoice and credit-note exports write under "Discount").</summary>
        public double Discount
        {
            get { return m_line.DiscPct; }
        }

        public double UnitPriceDiscounted
        {
            get { return m_line.UnitPrice * (1 - m_line.DiscPct / 100.0); }
        }

        public double LineTotal
        {
            get { return UnitPriceDiscounted * m_line.Quantity; }
        }

        public double LineVAT
        {
            get { return LineTotal * m_line.VatPct / 100.0; }
        }
    }

    // ---- sales invoice and credit note ----

    /// <summary>The header of a sales invoice or credit note, with its lines.</summary>
    public abstract class SboSalesDocumentData<TLine>
    {
        protected SboSalesDocumentData()
        {
            Lines = new Collection<TLine>();
            UserFields = new TordeniaDictionary<string, object>();
            ShipTo = new SboDocumentAddressData();
            BillTo = new SboDocumentAddressData();
        }

        public int DocEntry { get; set; }
        public int DocNum { get; set; }
        public DateTime DocDate { get; set; }
        public DateTime DocDueDate { get; set; }
        public string NumAtCard { get; set; }
        public string FederalTaxID { get; set; }
        public string DocCur { get; set; }
        public string PaymentGroup { get; set; }
        public string Comments { get; set; }
        public double DocTotal { get; set; }
        public double VatSum { get; set; }
        public double DiscSum { get; set; }
        public SboDocumentAddressData ShipTo { get; set; }
        public SboDocumentAddressData BillTo { get; set; }
        public TordeniaDictionary<string, object> UserFields { get; set; }
        public Collection<TLine> Lines { get; set; }
    }

    public class SboSalesInvoiceData : SboSalesDocumentData<SboSalesInvoiceLineData>
    {
    }

    public class SboSalesInvoiceLineData
    {
        public SboSalesInvoiceLineData()
        {
            UserFields = new TordeniaDictionary<string, object>();
        }

        public int LineNr { get; set; }
        public string ItemCode { get; set; }
        public string ItemDescr { get; set; }
        public string Uom { get; set; }
        public double Quantity { get; set; }
        public double PriceBeforeDiscount { get; set; }
        public double DiscPct { get; set; }
        public double UnitPriceWithDiscount { get; set; }
        public double VatPct { get; set; }
        public double LineTotal { get; set; }
        public double LineVat { get; set; }
        public string BaseRef { get; set; }
        public int BaseEntry { get; set; }
        public int BaseLine { get; set; }
        public TordeniaDictionary<string, object> UserFields { get; set; }

        /// <summary>A copy of the line with its own user-field dictionary.</summary>
        public SboSalesInvoiceLineData DeepCopy()
        {
            SboSalesInvoiceLineData copy = (SboSalesInvoiceLineData)MemberwiseClone();
            copy.UserFields = new TordeniaDictionary<string, object>(UserFields);
            return copy;
        }
    }

    public class SboSalesCreditNoteData : SboSalesDocumentData<SboSalesCreditNoteLineData>
    {
    }

    public class SboSalesCreditNoteLineData : SboSalesInvoiceLineData
    {
        /// <summary>True for a line that moves no stock (e.g. a price-only credit).</summary>
        public bool NoInvtryMv { get; set; }

        public new SboSalesCreditNoteLineData DeepCopy() => (SboSalesCreditNoteLineData)base.DeepCopy();
    }

    // ---- sales delivery (also the pick-list data) ----

    public class SboSalesDeliveryData
    {
        public SboSalesDeliveryData()
        {
            Lines = new Collection<SboSalesDeliveryLineData>();
            UserFields = new TordeniaDictionary<string, object>();
        }

        public int DocEntry { get; set; }
        public int DocNum { get; set; }
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string NumAtCard { get; set; }
        public DateTime DocDate { get; set; }
        public DateTime DocDueDate { get; set; }
        public TordeniaDictionary<string, object> UserFields { get; set; }
        public Collection<SboSalesDeliveryLineData> Lines { get; set; }
    }

    public class SboSalesDeliveryLineData
    {
        public SboSalesDeliveryLineData()
        {
            UserFields = new TordeniaDictionary<string, object>();
            Lines = new Collection<TordeniaDocumentLineData>();
        }

        public int LineNr { get; set; }
        public string ItemCode { get; set; }
        public string ItemDescr { get; set; }
        public string Uom { get; set; }
        public double Quantity { get; set; }
        public string FreeText { get; set; }
        public TordeniaDictionary<string, object> UserFields { get; set; }
        /// <summary>The WMS details of the line (one per logistic unit).</summary>
        public Collection<TordeniaDocumentLineData> Lines { get; set; }

        /// <summary>A copy of the line with its own user-field dictionary and detail list.</summary>
        public SboSalesDeliveryLineData DeepCopy()
        {
            SboSalesDeliveryLineData copy = (SboSalesDeliveryLineData)MemberwiseClone();
            copy.UserFields = new TordeniaDictionary<string, object>(UserFields);
            copy.Lines = new Collection<TordeniaDocumentLineData>(
                Lines.Select(l => new TordeniaDocumentLineData { LUID = l.LUID }).ToList());
            return copy;
        }
    }

    // ---- documents of which the code reads only the key ----

    public class SboSalesReturnData
    {
        public int DocEntry { get; set; }
    }

    public class SboPurchaseDeliveryData
    {
        public int DocEntry { get; set; }
    }
}
