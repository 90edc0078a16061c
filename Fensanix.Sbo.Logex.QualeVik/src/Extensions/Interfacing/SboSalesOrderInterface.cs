/*
 * Imports warehouse delivery-order XML files into sales-order data and exports sales-order
 * confirmations back as XML bytes. On import, ImportSalesOrder loads one file, walks the header
 * and the line list, and fills an SboSalesOrderData. Along the way it resolves the initiator, the
 * transport code, each line's default warehouse and the ship-to contact person through database
 * queries, and keeps the results in static dictionaries that every instance and call shares. If
 * the ship-to address is still blank, it is filled from the customer's default contact, and the
 * order is then passed to a provider. Export first checks the initiator's send flag, then writes
 * header totals, lines and per-line serial numbers into a confirmation document and returns it as
 * UTF-8 bytes with a generated file name.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Reflection;

using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data;

using TordeniaErrors = Fensanix.Sbo.Logex.Data.FensanixErrors;
using Fensanix.Foundation;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Holds no instance fields, so two instances behave the same; all lookup caches below are
    /// static and persist across files for the life of the process, and nothing in this class
    /// clears them.
    /// </summary>
    public class SboSalesOrderInterface : ISboSalesOrderInterface
    {
        /// <summary>
        /// One logger for the declaring type, shared by every method here for query logging,
        /// warnings and errors.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cached result of an initiator lookup; GetInitiatorData copies Name and ManagedBP from it
        /// onto each order that carries the same initiator code.
        /// </summary>
        public struct InitiatorData
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public bool ManagedBP { get; set; }
        }

        /// <summary>
        /// Created lazily on first use and keyed by the exact localPrincipalID text; only codes the
        /// query found are stored, so an unknown code is queried again for every file that uses it.
        /// </summary>
        static TordeniaDictionary<string, InitiatorData> listOfInitiatorData;
        /// <summary>
        /// Maps a lower-cased transport name to its code; GetTransportCode fills it with every
        /// shipping type in one query the first time a non-empty name is looked up.
        /// </summary>
        static TordeniaDictionary<string, int> listOfTransportCodes;
        /// <summary>
        /// Maps item code to the default warehouse returned for it; items the query does not find
        /// are not stored and are queried again next time.
        /// </summary>
        static TordeniaDictionary<string, string> listOfWarehousesByItem;
        /// <summary>
        /// Keyed by contact name and card code joined with '|', so the same contact name under two
        /// business partners gets two separate entries.
        /// </summary>
        static TordeniaDictionary<string, int?> listOfContactPersonCodes;

        #region Definitions
        /// <summary>
        /// Element names matched by the switch statements during import; a C# switch on strings is
        /// ordinal and case-sensitive, so each constant must match the incoming tag exactly,
        /// capitals included.
        /// </summary>
        private static class Definitions
        {
            public const String DATE_FORMAT = "yyyyMMdd";

            // Nodes and elements
            public const String DELIVERYORDERHEADER = "deliveryOrderHeader";
            public const String DELIVERYORDERLINELIST = "deliveryOrderLineList";
            public const String DELIVERYORDERLINE = "deliveryOrderLine";
            public const String SERIAL_NUMBER_LIST = "SerialNumberList";
            public const String SERIAL_NUMBER = "SerialNumber";

            public const String SHIPTOCUSTOMERNUMBER = "shipToCustomerNumber";
            public const String CITY = "city";
            public const String CONTACTNAME = "contactName";
            public const String ORGANISATIONNAME = "organisationName";
            public const String STREET = "street";
            public const String POSTALCODE = "postcode";
            public const String COUNTRYCODE = "countryCode";

            public const String CUSTOMERPO = "customerPO";
            public const String OPENING_HOURS = "openingHours";
            public const String TAX_ID = "taxId";
            public const String LANGUAGE_CODE = "languageCode";
            public const String PAYMENT_TERMS = "paymentTerms";
            public const String PARTIAL_DELIVERIES = "partialDeliveries";
            public const String INVOICE_REMARKS = "invoiceRemarks";
            public const String INVOICE_PAYMENT_TERMS = "invoicePaymentTermsText";
            public const String INVOICE_REQUIRED = "invoiceRequired";

            public const String SHIPTO = "shipTo";
            public const String SCHEDULEDDELIVERYDATE = "scheduledDeliveryDate";
            public const String BILLTO = "billTo";
            public const String LOCALPRINCIPALID = "localPrincipalID";
            public const String ORDERNUMBER = "orderNumber";

            public const String NAME2= "name2";
            public const String ADDRESS2 = "address2";
            public const String EXTRA_REMARKS = "extraRemarks";
            public const String PICK_PACK_REMARKS = "pickPackRemarks";
            public const String COMMENTHEADERTEXT = "commentHeaderText";

            /// <summary>
            /// The only name matched by prefix and without regard to case, in the default branch of
            /// ReadHeaderInfo; the digits that follow it pick the target user field.
            /// </summary>
            public const String CUSTOMFIELDPREFIX = "customField";

            public const String ORDERLINENUMBER = "orderLineNumber";
            public const String BATCHLINENUMBER = "batchLineNumber";
            public const String ITEMCODE = "sku";
            public const String WAREHOUSECODE = "warehouseCode";
            public const String UOM = "uom";
            public const String QUANTITY = "quantity";
            public const String UNIT_PRICE = "unitPrice";
            public const String DISCOUNT_PCT = "discountPct";
            public const String TAX_CODE = "taxCode";
            public const String FREE_TEXT = "FreeTxt";
            public const String BATCH = "batch";
            public const String BESTBEFOREDATE = "expiryDate";
            public const String SALES_ORDER = "principalsOrderNumber";
            public const String TRANSPORT_SERVICE = "transportService";
            public const String COMMENTLINETEXT = "commentLineText";
            public const String SUPPLIER_PALLET_ID = "supplierPalletID";
            public const String SHELF_LIFE = "shelfLife";
            /// <summary>
            /// Spelled with capitals, unlike most neighbours, and it must arrive that way because
            /// the switch match is exact.
            /// </summary>
            public const String SERVICELEVEL = "ServiceLevel";

            /// <summary>
            /// TextField1 to TextField10 map one-to-one onto the user fields U_TORDENIA_MOV_TXT01
            /// to U_TORDENIA_MOV_TXT10 in ReadHeaderInfo.
            /// </summary>
            public const String TEXTVELD01 = "TextField1";
            public const String TEXTVELD02 = "TextField2";
            public const String TEXTVELD03 = "TextField3";
            public const String TEXTVELD04 = "TextField4";
            public const String TEXTVELD05 = "TextField5";
            public const String TEXTVELD06 = "TextField6";
            public const String TEXTVELD07 = "TextField7";
            public const String TEXTVELD08 = "TextField8";
            public const String TEXTVELD09 = "TextField9";
            public const String TEXTVELD10 = "TextField10";

            //shipToSerializationCategory
            public const String SHIPTOSERIALIZATIONCATEGORY = "shipToSerializationCategory"; 

        }
        #endregion

        /// <summary>
        /// Returns full paths of the matching files in the given directory only, not in
        /// subdirectories; Directory.GetFiles throws when the directory does not exist.
        /// </summary>
        public string[] GetFiles(string inputPath)
        {
            return Directory.GetFiles(inputPath, "DLV_*.xml");
        }

        /// <summary>
        /// Returns whatever the provider returns for the imported order. A missing file is reported
        /// through the error helper and thrown before any XML is read.
        /// </summary>
        public int ImportSalesOrder(string filePath, SboConnection conn)
        {
            FileInfo fi = new FileInfo(filePath);
            if (!fi.Exists)
            {
                throw new FensanixException(TordeniaErrors.FileNotFound(s_log, filePath));
            }

            // XmlDocument.Load throws on malformed XML, so a broken file fails here before any
            // lookup runs.
            XmlDocument ordersDocument = new XmlDocument();
            ordersDocument.Load(fi.FullName);
            // Takes the first deliveryOrder element at any depth; when there is none, the indexer
            // yields null and reading FirstChild in the loop below throws.
            XmlNode delOrderMessage = ordersDocument.GetElementsByTagName("deliveryOrder")[0];
            SboSalesOrderData salesOrder = new SboSalesOrderData();
            // Only direct children of deliveryOrder are examined; the header and the line list are
            // read in document order, and unknown elements are skipped without error.
            for (XmlNode node = delOrderMessage.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.DELIVERYORDERHEADER:
                        ReadHeaderInfo(node, salesOrder, conn);
                        continue;
                    case Definitions.DELIVERYORDERLINELIST:
                        ReadDeliveryOrderLineListInfo(node, salesOrder, conn);
                        continue;
                }
            }

            // ShipTo.CardCode is only set when the ship-to block carried a shipToCustomerNumber,
            // so orders without one keep whatever address fields were read.
            if (!string.IsNullOrEmpty(salesOrder.ShipTo.CardCode))
            {
                // Null parts concatenate as empty text, so the lookup runs only when all four
                // address parts are null or empty; a ship-to with just a city, for example, keeps
                // that city and gets no street filled in.
                if (string.IsNullOrEmpty(salesOrder.ShipTo.City + salesOrder.ShipTo.CountryCode +
                    salesOrder.ShipTo.PostalCode + salesOrder.ShipTo.Street))
                {
                    // Only the first row of the default contact query is read, and it overwrites
                    // the name and the contact as well as the four address parts.
                    string query = SboCommands.GetDefaultContactPerson(salesOrder.ShipTo.CardCode, conn.DbCultureInfo);
                    using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                    {
                        if (rs.RecordCount > 0)
                        {
                            salesOrder.ShipTo.Street = rs.GetTypedValue<string>("Street");
                            salesOrder.ShipTo.City = rs.GetTypedValue<string>("City");
                            salesOrder.ShipTo.PostalCode = rs.GetTypedValue<string>("ZipCode");
                            salesOrder.ShipTo.CountryCode = rs.GetTypedValue<string>("Country");
                            salesOrder.ShipTo.CardName = rs.GetTypedValue<string>("CardName");
                            salesOrder.ShipTo.ContactName = rs.GetTypedValue<string>("CntctPrsn");
                        }
                    }
                }
            }

            // A fresh provider per call, bound to the same connection used for the lookups above.
            TordeniaSalesOrderProvider provider = new TordeniaSalesOrderProvider(conn);
            return provider.ImportSalesOrderData(salesOrder);
        }

        /// <summary>
        /// Returns false, leaving both out values null, when the initiator code on the order finds
        /// no row or the initiator's send flag is explicitly false; a null or unreadable flag still
        /// lets the confirmation be built.
        /// </summary>
        public Boolean Export(SboSalesOrderData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            fileBytes = null;
            fileName = null;

            // The same initiator query used during import; Convert.ToString turns a null field
            // value into an empty string before it is passed on.
            string query = SboCommands.GetQueryGetInitator(Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"]), conn.DbCultureInfo);
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
            {
                if (rs.EoF)
                {
                    return false;
                }

                // Tri-state: only a readable false stops the export, matching the way
                // GetInitiatorData treats an unset managed flag as true.
                Boolean? sendShipmentOrderConfirmation = SboBooleanConvertor.ObjectToBooleanOrNull(rs["U_TORDENIA_DR_SND_SOC"]);
                if (sendShipmentOrderConfirmation.HasValue && !sendShipmentOrderConfirmation.Value)
                {
                    return false;
                }
            }

            // The timestamp uses local time to the hundredth of a second, 16 digits in all, so two
            // exports of one DocNum within the same hundredth would get the same name.
            fileName = string.Format("SOC_{0}_{1:yyyyMMddHHmmssff}.XML", data.DocNum, DateTime.Now);
            // Serial numbers are gathered once, before the document is built, and looked up per
            // line by LineNr further down.
            TordeniaDictionary<Int32, Collection<String>> serialNumbersByLineNum = GetSerialNumbersByLineNum(data.DocEntry, conn);

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            // Declares UTF-8, matching the encoding of the writer that serializes the document at
            // the end.
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmldecl);
            XmlElement delNode = xmlDoc.CreateElement("SalesOrderConfirmation");
            xmlDoc.AppendChild(delNode);
            XmlElement delOrderHeaderNode = xmlDoc.CreateElement("SalesOrderHeader");
            delNode.AppendChild(delOrderHeaderNode);

            // NumAtCard holds the orderNumber read on import, so the confirmation echoes the
            // partner's own order number back.
            XmlElement childNode = xmlDoc.CreateElement("orderNumber");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(data.NumAtCard));

            childNode = xmlDoc.CreateElement("localPrincipalID");
            delOrderHeaderNode.AppendChild(childNode);
            // Echoes the initiator code stored as U_TORDENIA_DR_IMSC during import, the same value
            // used for the send-flag query above.
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"])));

            // The element is always written; it stays empty when
            // SboSalesDeliveryInterface.GetScheduledDate finds no date for the order number.
            childNode = xmlDoc.CreateElement("scheduledDeliveryDate");
            delOrderHeaderNode.AppendChild(childNode);
            DateTime? scheduledDate = SboSalesDeliveryInterface.GetScheduledDate(data.NumAtCard, conn);
            if (scheduledDate.HasValue)
            {
                childNode.AppendChild(xmlDoc.CreateTextNode(scheduledDate.Value.ToString("yyyyMMdd")));
            }

            // CardCode was set from shipToCustomerNumber on import.
            childNode = xmlDoc.CreateElement("shipToCustomerNumber");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(data.CardCode));

            childNode = xmlDoc.CreateElement("deliveryNoteNumber");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.DocNum)));

            // U_TORDENIA_DR_COLLI is written as text as it stands; a null value gives an empty
            // element.
            childNode = xmlDoc.CreateElement("numberOfPackages");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_COLLI"])));

            // Unlike scheduledDeliveryDate, despatchDate is left out entirely when the order has
            // no document date.
            if (data.DocDate.HasValue)
            {
                childNode = xmlDoc.CreateElement("despatchDate");
                delOrderHeaderNode.AppendChild(childNode);
                childNode.AppendChild(xmlDoc.CreateTextNode(data.DocDate.Value.ToString("yyyyMMdd")));
            }

            // The totals come from DataExport and are written with the invariant culture, so
            // 1234.5 appears as "1234.5" whatever the database or machine culture is.
            childNode = xmlDoc.CreateElement("TotalNetto");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.DataExport.TotalExcl, CultureInfo.InvariantCulture)));

            childNode = xmlDoc.CreateElement("TotalDiscount");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.DataExport.TotalDiscount, CultureInfo.InvariantCulture)));

            childNode = xmlDoc.CreateElement("TotalVAT");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.DataExport.TotalVAT, CultureInfo.InvariantCulture)));

            childNode = xmlDoc.CreateElement("TotalBrutto");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.DataExport.TotalIncl, CultureInfo.InvariantCulture)));

            // name2, address2, extraRemarks and ServiceLevel echo the user fields that
            // ReadHeaderInfo filled from the same element names.
            childNode = xmlDoc.CreateElement("name2");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_NAM2"])));

            childNode = xmlDoc.CreateElement("address2");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_ADR2"])));

            childNode = xmlDoc.CreateElement("extraRemarks");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_EREM"])));

            childNode = xmlDoc.CreateElement("ServiceLevel");
            delOrderHeaderNode.AppendChild(childNode);
            childNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_SELE"])));

            // One SalesOrderLine element per order line, in the order of data.Lines.
            XmlElement soLineListNode = xmlDoc.CreateElement("SalesOrderLineList");
            delNode.AppendChild(soLineListNode);

            foreach (SboSalesOrderLineData line in data.Lines)
            {
                XmlElement soLineNode = xmlDoc.CreateElement("SalesOrderLine");
                soLineListNode.AppendChild(soLineNode);

                XmlElement dolNode = xmlDoc.CreateElement("orderLineNumber");
                soLineNode.AppendChild(dolNode);
                // Prefers the orderLineNumber captured on import, so a line imported as number 10
                // is confirmed as "10"; lines without it fall back to their LineNr.
                String lineNumberToUse = Convert.ToString(line.UserFields["U_TORDENIA_DR_SAL_LINENUM"]);
                if (string.IsNullOrEmpty(lineNumberToUse))
                {
                    lineNumberToUse = line.LineNr.ToString();
                }
                dolNode.AppendChild(xmlDoc.CreateTextNode(lineNumberToUse));

                // Written as stored; lines imported without batchLineNumber give an empty element.
                dolNode = xmlDoc.CreateElement("batchLineNumber");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_DR_BAT_LINENUM"])));

                dolNode = xmlDoc.CreateElement("sku");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(line.ItemCode));
     
                dolNode = xmlDoc.CreateElement("uom");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(line.Uom));

                dolNode = xmlDoc.CreateElement("quantity");
                soLineNode.AppendChild(dolNode);
                // Like the amounts, quantity is written culture-invariant.
                dolNode.AppendChild(xmlDoc.CreateTextNode(XmlConvert.ToString(line.Quantity)));

                dolNode = xmlDoc.CreateElement("batch");
                soLineNode.AppendChild(dolNode);
                // Batch number from the line's user field, not from the BatchNumber property set
                // during import.
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_BATC"])));

                dolNode = xmlDoc.CreateElement("expiryDate");
                soLineNode.AppendChild(dolNode);
                // The "as string" cast gives null for a non-string value, which takes the empty
                // branch; a string that is not in yyyyMMdd form makes ParseExact throw and ends
                // the export.
                if (!string.IsNullOrEmpty(line.UserFields["U_TORDENIA_BBDT"] as string))
                {
                    dolNode.AppendChild(xmlDoc.CreateTextNode(
                    DateTime.ParseExact(line.UserFields["U_TORDENIA_BBDT"] as string, "yyyyMMdd", null).ToString("yyyyMMdd")));
                }
                else
                {
                    dolNode.AppendChild(xmlDoc.CreateTextNode(""));
                }
                // unitPrice and the discounted figures below use the invariant culture, as the
                // header totals do.
                dolNode = xmlDoc.CreateElement("unitPrice");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.UnitPrice, CultureInfo.InvariantCulture)));

                // Discount, UnitPriceWithDiscount, LineTotal and LineVAT come from the line's
                // DataExport values, not from fields read on import.
                dolNode = xmlDoc.CreateElement("Discount");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.DataExport.Discount, CultureInfo.InvariantCulture)));

                dolNode = xmlDoc.CreateElement("UnitPriceWithDiscount");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.DataExport.UnitPriceDiscounted, CultureInfo.InvariantCulture)));

                dolNode = xmlDoc.CreateElement("LineTotal");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.DataExport.LineTotal,CultureInfo.InvariantCulture)));

                dolNode = xmlDoc.CreateElement("VATPercent");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.VatPct, CultureInfo.InvariantCulture)));

                dolNode = xmlDoc.CreateElement("LineVAT");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.DataExport.LineVAT, CultureInfo.InvariantCulture)));

                dolNode = xmlDoc.CreateElement("itemDescription");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(line.ItemDescr));

                dolNode = xmlDoc.CreateElement("supplierPalletID");
                soLineNode.AppendChild(dolNode);
                dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_SPNR"])));

                // SerialNumberList is always written, so lines without serial numbers carry an
                // empty list.
                XmlElement serialNumberListNode = xmlDoc.CreateElement("SerialNumberList");
                soLineNode.AppendChild(serialNumberListNode);

                // The key is LineNr, which must match the BaseLine recorded on the serial-number
                // links grouped in GetSerialNumbersByLineNum.
                if (serialNumbersByLineNum.ContainsKey(line.LineNr))
                {
                    foreach (String serialNumber in serialNumbersByLineNum[line.LineNr])
                    {
                        dolNode = xmlDoc.CreateElement("SerialNumber");
                        serialNumberListNode.AppendChild(dolNode);
                        dolNode.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(serialNumber, CultureInfo.InvariantCulture)));
                    }
                }
            }

            //save the output to a byte array
            MemoryStream stream = new MemoryStream(16 * 1024); // 16 kB initial capacity.
            // Serializes through a writer with the UTF-8 encoding; the resulting bytes are
            // returned rather than written to disk.
            XmlTextWriter writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
            xmlDoc.Save(writer);
            // The writer buffers, so flushing before ToArray is what gets the tail of the document
            // into the stream.
            writer.Flush();
            // ToArray copies only the bytes written, not the 16 kB initial capacity.
            fileBytes = stream.ToArray();

            return true;
        }

        /// <summary>
        /// Fetches the serial numbers linked to the document with object type "17" and the given
        /// DocEntry, passing a null line, and groups them by BaseLine; a null list gives an empty
        /// dictionary.
        /// </summary>
        private TordeniaDictionary<Int32, Collection<String>> GetSerialNumbersByLineNum(int docEntry, TordeniaDbConnection conn)
        {
            TordeniaDictionary<int, Collection<string>> serialNumbersByLineNum = new TordeniaDictionary<Int32, Collection<String>>();
            TordeniaSerialNumberLinkToDocumentProvider provider = new TordeniaSerialNumberLinkToDocumentProvider(conn);
            Int32? baseLine = default(Int32?);
            Collection<SerialNumberInfo> snList = provider.GetSerialNumbersInfoLinkedToDocument("17", docEntry, baseLine).FullList;
            if (snList != null)
            {
                foreach (SerialNumberInfo itSNInfo in snList)
                {
                    baseLine = itSNInfo.BaseLine;
                    if (baseLine.HasValue)
                    {
                        // The first serial seen for a line creates that line's collection.
                        if (!serialNumbersByLineNum.ContainsKey(baseLine.Value))
                        {
                            serialNumbersByLineNum.Add(baseLine.Value, new Collection<String>());
                        }

                        baseLine = itSNInfo.BaseLine;
                        serialNumbersByLineNum[baseLine.Value].Add(itSNInfo.SerialNumber);
                    }
                }
            }

            return serialNumbersByLineNum;
        }

        /// <summary>
        /// Reads information from file about the DeliveryOrderHeader
        /// </summary>
        /// <param name="headerNode"></param>
        /// <param name="salesOrder"></param>
        private void ReadHeaderInfo(XmlNode headerNode, SboSalesOrderData salesOrder, SboConnection conn)
        {
            // Receives the number after the customField prefix in the default branch.
            Int32 intValConverted;
            // Each child of the header is matched by exact tag name; unknown tags fall to the
            // default branch, and a nested line list ends the loop early.
            for (XmlNode node = headerNode.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.ORDERNUMBER:
                        salesOrder.NumAtCard = node.InnerText;
                        continue;
                    case Definitions.LOCALPRINCIPALID:
                        // Stores the raw code and resolves the initiator's name and managed flag
                        // through the shared cache.
                        String iniatedSoftCode = node.InnerText;
                        GetInitiatorData(iniatedSoftCode, salesOrder, conn);
                        continue;
                    case Definitions.SALES_ORDER:
                        // UserFields.Add is used for every mapped field. If the same element
                        // appears twice in a header, the second Add may fail, depending on the
                        // TordeniaDictionary semantics.
                        salesOrder.UserFields.Add("U_TORDENIA_DR_SAL_ORDR", node.InnerText);
                        continue;
                    case Definitions.SCHEDULEDDELIVERYDATE:
                        String scheduledDeliveryDateString = node.InnerText;
                        // Unlike the line expiry date, an empty or badly formed scheduled date is
                        // not skipped: ParseExact throws and the whole import fails.
                        salesOrder.DocDueDate = DateTime.ParseExact(scheduledDeliveryDateString, "yyyyMMdd", null);
                        continue;
                    case Definitions.SHIPTO:
                        ReadShipTo(node, salesOrder, conn);
                        continue;
                    case Definitions.TRANSPORT_SERVICE:
                        String transServ = node.InnerText;
                        // Gets -1 when the element is empty or the name is not among the shipping
                        // types.
                        salesOrder.TransportCode = GetTransportCode(transServ, conn);
                        continue;
                    case Definitions.BILLTO:
                        ReadBillTo(node, salesOrder, conn);
                        continue;
                    case Definitions.CUSTOMERPO:
                        salesOrder.UserFields.Add("U_CUSTOMER_PO", node.InnerText);
                        continue;
                    case Definitions.COMMENTHEADERTEXT:
                        salesOrder.Comments = node.InnerText;
                        continue;
                    case Definitions.TAX_ID:
                        // Header text fields such as tax ID, language and payment terms are copied
                        // as given, with no lookup or check.
                        salesOrder.FederalTaxID = node.InnerText;
                        continue;
                    case Definitions.LANGUAGE_CODE:
                        salesOrder.LanguageShortName = node.InnerText;
                        continue;
                    case Definitions.PAYMENT_TERMS:
                        salesOrder.PaymentTerms = node.InnerText;
                        continue;
                    case Definitions.PARTIAL_DELIVERIES:
                        // Only the exact text "Y" enables partial deliveries; "y", "Yes" or "true"
                        // all give false.
                        salesOrder.AllowMultipleDeliveries = (node.InnerText == "Y");
                        continue;
                    case Definitions.OPENING_HOURS:
                        string strOpeningHours = node.InnerText;
                        salesOrder.UserFields.Add("U_TORDENIA_DR_OPEN_HOURS", strOpeningHours);
                        // Split with a count of 10 returns at most 10 parts, and the tenth keeps
                        // any remaining ';' characters unsplit. So "08-17;09-18" yields two
                        // entries, while eleven segments yield ten, the last holding
                        // "seg10;seg11". Only U_TORDENIA_MOV_TIME01 to U_TORDENIA_MOV_TIME10 are ever
                        // written, and the full string is also kept in U_TORDENIA_DR_OPEN_HOURS.
                        var hours = strOpeningHours.Split(new[] { ';' }, 10); //only want first 10 so limit to 10
                        for (int i = 0; i < hours.Length; i++)
                        {
                            // The index is one-based and padded to two digits, so i = 0 gives
                            // "U_TORDENIA_MOV_TIME01" and i = 9 gives "U_TORDENIA_MOV_TIME10", matching the
                            // two-digit suffixes of the U_TORDENIA_MOV_TXT fields.
                            salesOrder.UserFields.Add("U_TORDENIA_MOV_TIME" + (i + 1).ToString().PadLeft(2, '0'), hours[i]);
                        }
                        continue;
                    case Definitions.INVOICE_REMARKS:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_INV_REMARKS", node.InnerText);
                        continue;
                    case Definitions.INVOICE_PAYMENT_TERMS:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_INV_PAYTERM", node.InnerText);
                        continue;
                    case Definitions.INVOICE_REQUIRED:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_INV_REQUIR", node.InnerText);
                        continue;
                    case Definitions.NAME2:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_NAM2", node.InnerText);
                        continue;
                    case Definitions.ADDRESS2:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_ADR2", node.InnerText);
                        continue;
                    case Definitions.EXTRA_REMARKS:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_EREM", node.InnerText);
                        continue;
                    case Definitions.PICK_PACK_REMARKS:
                        salesOrder.PickPackRemarks = node.InnerText;
                        continue;
                    case Definitions.SERVICELEVEL:
                        salesOrder.UserFields.Add("U_TORDENIA_DR_SELE", node.InnerText); 
                        continue;
                    case Definitions.TEXTVELD01:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT01", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD02:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT02", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD03:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT03", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD04:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT04", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD05:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT05", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD06:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT06", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD07:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT07", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD08:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT08", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD09:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT09", node.InnerText);
                        continue;
                    case Definitions.TEXTVELD10:
                        salesOrder.UserFields.Add("U_TORDENIA_MOV_TXT10", node.InnerText);
                        continue;
                    case Definitions.SHIPTOSERIALIZATIONCATEGORY:
                        salesOrder.UserFields.Add("U_MOV_CUST_CAT", node.InnerText);
                        continue;
                    // A line list nested inside the header stops header reading, so header
                    // elements after it are ignored. ImportSalesOrder reads lines only from a line
                    // list that is a direct child of deliveryOrder.
                    case Definitions.DELIVERYORDERLINELIST: //little optimalization because we don't need after this node
                        return;
                    default:
                        // Examples: "customField3" and "CUSTOMFIELD03" both map to U_CUSTFLD3,
                        // since the parsed number drops leading zeros; "customFieldX" is ignored
                        // because the suffix does not parse; empty text is never stored.
                        if (node.Name.StartsWith(Definitions.CUSTOMFIELDPREFIX, StringComparison.OrdinalIgnoreCase))
                        {
                            if (Int32.TryParse(node.Name.Substring(Definitions.CUSTOMFIELDPREFIX.Length), out intValConverted))
                                if (!string.IsNullOrEmpty(node.InnerText))
                                    salesOrder.UserFields.Add("U_CUSTFLD" + intValConverted.ToString(), node.InnerText);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the information about the delivery order line list from the file.
        /// </summary>
        /// <param name="listNode"></param>
        /// <param name="salesOrder"></param>
        private void ReadDeliveryOrderLineListInfo(XmlNode listNode, SboSalesOrderData salesOrder, SboConnection conn)
        {
            // Only deliveryOrderLine children become lines; other children of the list are
            // ignored.
            for (XmlNode node = listNode.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.DELIVERYORDERLINE:
                        ReadDeliveryOrderLineInfo(node, salesOrder, conn);
                        continue;
                }
            }
        }

        /// <summary>
        /// Each SerialNumber child's text is appended as given, so empty texts and duplicates are
        /// kept and their order follows the file.
        /// </summary>
        private void ReadSerialNumerListInfo(XmlNode listNode, SboSalesOrderLineData salesOrderLine, SboConnection conn)
        {
            for (XmlNode node = listNode.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.SERIAL_NUMBER:
                        salesOrderLine.SerialNumbers.Add(node.InnerText);
                        continue;
                }
            }
        }

        /// <summary>
        /// Builds one line from its child elements, then fills in the warehouse if none was given
        /// and adds the line to the order.
        /// </summary>
        private void ReadDeliveryOrderLineInfo(XmlNode lineNode, SboSalesOrderData salesOrder, SboConnection conn)
        {
            SboSalesOrderLineData salesOrderLine = new SboSalesOrderLineData();
            for (XmlNode node = lineNode.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.ORDERLINENUMBER:
                        // XmlConvert.ToInt32 throws on empty or non-numeric text, so an empty
                        // orderLineNumber, batchLineNumber or shelfLife fails the import, while
                        // empty unitPrice and discountPct are skipped.
                        salesOrderLine.UserFields.Add("U_TORDENIA_DR_SAL_LINENUM", XmlConvert.ToInt32(node.InnerText));
                        continue;
                    case Definitions.BATCHLINENUMBER:
                        salesOrderLine.UserFields.Add("U_TORDENIA_DR_BAT_LINENUM", XmlConvert.ToInt32(node.InnerText));
                        continue;
                    case Definitions.ITEMCODE:
                        salesOrderLine.ItemCode = node.InnerText;
                        continue;
                    case Definitions.WAREHOUSECODE:
                        salesOrderLine.WarehouseCode = node.InnerText;
                        continue;
                    case Definitions.UOM:
                        salesOrderLine.Uom = node.InnerText;
                        continue;
                    case Definitions.QUANTITY:
                        salesOrderLine.Quantity = XmlConvert.ToDouble(node.InnerText);
                        continue;
                    case Definitions.UNIT_PRICE:
                        if (string.IsNullOrEmpty(node.InnerText)) continue;
                        salesOrderLine.UnitPrice = XmlConvert.ToDouble(node.InnerText);
                        continue;
                    case Definitions.DISCOUNT_PCT:
                        if (string.IsNullOrEmpty(node.InnerText)) continue;
                        salesOrderLine.DiscPct = XmlConvert.ToDouble(node.InnerText);
                        continue;
                    case Definitions.TAX_CODE:
                        salesOrderLine.VatCode = node.InnerText;
                        continue;
                    // An empty batch leaves BatchNumber as it was instead of setting it to empty
                    // text.
                    case Definitions.BATCH:
                        string batchNumber = node.InnerText;
                        if (string.IsNullOrEmpty(batchNumber))
                        {
                            continue;
                        }
                        salesOrderLine.BatchNumber = batchNumber;
                        continue;
                    case Definitions.BESTBEFOREDATE:
                        String bestBeforeDateString = node.InnerText;
                        if (string.IsNullOrEmpty(bestBeforeDateString))
                        {
                            continue;
                        }
                        // A non-empty expiry date must be exactly yyyyMMdd, or the import fails.
                        salesOrderLine.BestBeforeDate = DateTime.ParseExact(bestBeforeDateString, "yyyyMMdd", null);
                        continue;
                    case Definitions.COMMENTLINETEXT:
                        salesOrderLine.UserFields.Add("U_TORDENIA_DR_COMMENTS", node.InnerText);
                        continue;
                    case Definitions.SUPPLIER_PALLET_ID:
                        salesOrderLine.UserFields.Add("U_TORDENIA_SPNR", node.InnerText);
                        continue;
                    case Definitions.SHELF_LIFE:
                        salesOrderLine.UserFields.Add("U_TORDENIA_SHLF", XmlConvert.ToInt32(node.InnerText));
                        continue;
                    case Definitions.FREE_TEXT:
                        salesOrderLine.FreeText = node.InnerText;
                        continue;
                    case Definitions.SERIAL_NUMBER_LIST:
                            // Serial numbers are collected onto the line itself; the connection is
                            // passed along without a lookup here.
                            ReadSerialNumerListInfo(node, salesOrderLine, conn);
                        continue;
                }//end case
            }

            // Lines without a warehouseCode get the item's default warehouse, which stays null
            // when the item query finds no row.
            if (string.IsNullOrEmpty(salesOrderLine.WarehouseCode))
            {
                salesOrderLine.WarehouseCode = GetWarehouseCode(salesOrderLine.ItemCode, conn);
            }

            // Uses the line type's own equality, so a line equal to one already in Lines is not
            // added a second time.
            if (!salesOrder.Lines.Contains(salesOrderLine))
            {
                salesOrder.Lines.Add(salesOrderLine);
            }
        }

        /// <summary>
        /// Stores the initiator code and, when the initiator exists, its name and managed flag on
        /// the order, querying only for codes not yet in the shared cache.
        /// </summary>
        private void GetInitiatorData(string initiatorCode, SboSalesOrderData salesOrder, SboConnection conn)
        {
            // The raw code is stored even when no initiator is found. In that case U_TORDENIA_DR_IMSN
            // and ManagedBP stay unset on the order.
            salesOrder.UserFields.Add("U_TORDENIA_DR_IMSC", initiatorCode);
            // Created lazily and kept for the life of the process.
            if (listOfInitiatorData == null)
            {
                listOfInitiatorData = new TordeniaDictionary<string, InitiatorData>(); 
            }
            // Only a cache miss triggers a query, and only a found row is cached.
            if (!listOfInitiatorData.ContainsKey(initiatorCode))
            {
                string query = SboCommands.GetQueryGetInitator(initiatorCode, conn.DbCultureInfo);
                using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                {
                    if (!rs.EoF)
                    {
                        InitiatorData newData = new InitiatorData();
                        newData.Code = initiatorCode;
                        Boolean? managedBPBoolean = SboBooleanConvertor.ObjectToBooleanOrNull(rs["U_TORDENIA_DR_MNGD_BP"]);
                        // When U_TORDENIA_DR_MNGD_BP is null or unreadable, the initiator counts as
                        // managed, so only an explicit false turns ManagedBP off.
                        newData.ManagedBP = !managedBPBoolean.HasValue || managedBPBoolean.Value;  
                        // The name comes from the query's CardName column and is copied to
                        // U_TORDENIA_DR_IMSN below.
                        newData.Name = rs.GetTypedValue<string>("CardName");
                        listOfInitiatorData.Add(initiatorCode, newData);
                    }
                }
            }

            // True only when the code is cached now, either from an earlier file or from the query
            // just run.
            if (listOfInitiatorData.ContainsKey(initiatorCode))
            {
                salesOrder.UserFields.Add("U_TORDENIA_DR_IMSN", listOfInitiatorData[initiatorCode].Name);
                salesOrder.ManagedBP = listOfInitiatorData[initiatorCode].ManagedBP;
            }
        }

        /// <summary>
        /// Returns the code for the shipping type whose name matches ignoring case, or -1 for an
        /// empty or unknown name. All types are loaded at once the first time a name is needed and
        /// are not reloaded while the cache has entries, so a type added later is not seen until
        /// the process restarts; if the first load finds no rows, the next call queries again.
        /// </summary>
        private int GetTransportCode(string transportService, SboConnection conn)
        {
            Int32 transportCode = -1;
            if (listOfTransportCodes == null)
            {
                listOfTransportCodes = new TordeniaDictionary<string, int>();
            }
            if (!string.IsNullOrEmpty(transportService))
            {
                if (listOfTransportCodes == null || listOfTransportCodes.Count == 0)
                {
                    string query = Fensanix.Sbo.Logex.Data.SboCommands.GetQueryGetShippingType(null, conn.DbCultureInfo);
                    using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                    {
                        while (!rs.EoF)
                        {
                            // Both sides are lower-cased with the current culture, so "Express"
                            // and "EXPRESS" find the same entry.
                            listOfTransportCodes.Add(rs.GetTypedValue<string>("TrnspName").ToLower(),
                                rs.GetTypedValue<int>("TrnspCode"));
                            rs.MoveNext();
                        }
                    }
                }
                if (listOfTransportCodes.ContainsKey(transportService.ToLower()))
                {
                    return listOfTransportCodes[transportService.ToLower()];
                }
                else
                {
                    s_log.WarnFormat("Transport service with name '{0}' could not be found in the system. Returning -1.", transportService);
                }
            }

            return transportCode;
        }

        /// <summary>
        /// Looks up a single shipping type by name with its own query on every call, without the
        /// cache; it takes the first row found and returns -1 when there is none.
        /// </summary>
        private int GetTransportCodeOld(string transportService, SboConnection conn)
        {
            Int32 transportCode = -1;
            if (!string.IsNullOrEmpty(transportService))
            {
                string query = Fensanix.Sbo.Logex.Data.SboCommands.GetQueryGetShippingType(transportService, conn.DbCultureInfo);
                using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                {
                    if (!rs.EoF)
                    {
                        return rs.GetTypedValue<int>("TrnspCode");
                    }

                    s_log.WarnFormat("Transport service with name '{0}' could not be found in the system. Returning -1.",
                        transportService);
                }
            }

            return transportCode;
        }


        /// <summary>
        /// Returns the item's default warehouse (DfltWH) from the shared cache, querying on a miss.
        /// It returns null when the item is not found, and such misses are not cached. The query is
        /// built with conn.DbTool, not the culture used by the other lookups.
        /// </summary>
        private string GetWarehouseCode(string itemCode, SboConnection conn)
        {
            if (listOfWarehousesByItem == null)
            {
                listOfWarehousesByItem = new TordeniaDictionary<string, string>();
            }
            if (!listOfWarehousesByItem.ContainsKey(itemCode))
            {
                string query = Fensanix.Sbo.Logex.Data.SboCommands.GetQueryGetWarehouseCodeForItem(itemCode, conn.DbTool);
                using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                {
                    if (!rs.EoF)
                    {
                        listOfWarehousesByItem.Add(itemCode, rs.GetTypedValue<string>("DfltWH"));
                    }
                }
            }

            if (listOfWarehousesByItem.ContainsKey(itemCode))
            {
                return listOfWarehousesByItem[itemCode];
            }
            return null;
        }

        /// <summary>
        /// Returns null without a query for an empty contact name. A name found for the card code
        /// is cached under "name|cardCode", for example "Reception|C100". A name that is not found
        /// is logged and thrown as an error, so one unknown contact stops the whole import.
        /// </summary>
        private int? GetContactPersonCode(string contactName, string cardCode, SboConnection conn)
        {
            bool errorOccured = false;
            int? contactCode = null;
            if (listOfContactPersonCodes == null)
            {
                listOfContactPersonCodes = new TordeniaDictionary<string, int?>();
            }
            if (!string.IsNullOrEmpty(contactName))
            {
                string key = string.Format("{0}{1}{2}", contactName, "|", cardCode);
                if (!listOfContactPersonCodes.ContainsKey(key))
                {
                    string query = Fensanix.Sbo.Logex.Data.SboCommands.GetQueryGetContactPerson(contactName, cardCode, conn.DbCultureInfo);
                    using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                    {
                        if (!rs.EoF)
                        {
                            listOfContactPersonCodes.Add(key, rs.GetTypedValue<int>("CntctCode"));
                        }
                        else
                        {
                            // The flag is set only when a query actually ran and found nothing; a
                            // cached key never sets it.
                            errorOccured = true;
                        }
                    }
                }

                if (errorOccured)
                {
                    s_log.ErrorFormat("Contact person with name '{0}' for business partner with code '{1}' could not be found in the system. Returning -1.",
                    contactName, cardCode);
                    throw new FensanixException(TordeniaErrors.ContactPersonNotFound(s_log, contactName, cardCode));
                }

                // After a successful query the key is always present, so this returns the code
                // just cached or the one from an earlier file.
                if (listOfContactPersonCodes.ContainsKey(key))
                {
                    return listOfContactPersonCodes[key];
                }
                
            }

            return contactCode;
        }


        /// <summary>
        /// Copies the ship-to fields into salesOrder.ShipTo and resolves the contact person as soon
        /// as contactName is met. Because that lookup uses salesOrder.CardCode as set at that
        /// moment, shipToCustomerNumber must come before contactName in the file, or the contact is
        /// searched under an empty or earlier card code.
        /// </summary>
        private void ReadShipTo(XmlNode shipToNode, SboSalesOrderData salesOrder, SboConnection conn)
        {
            for (XmlNode node = shipToNode.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.SHIPTOCUSTOMERNUMBER:
                        string cardCode = node.InnerText;
                        // The order's customer and the ship-to customer are both set from this
                        // element.
                        salesOrder.CardCode = cardCode;
                        salesOrder.ShipTo.CardCode = cardCode;
                        continue;
                    case Definitions.CONTACTNAME:
                        salesOrder.ShipTo.ContactName = node.InnerText;
                        // Looks up the contact while reading; an unknown name throws here and ends
                        // the import.
                        salesOrder.ContactPersonCode = GetContactPersonCode(salesOrder.ShipTo.ContactName, salesOrder.CardCode, conn);
                        continue;
                    case Definitions.ORGANISATIONNAME:
                        salesOrder.ShipTo.CardName = node.InnerText;
                        continue;
                    case Definitions.STREET:
                        salesOrder.ShipTo.Street = node.InnerText;
                        continue;
                    case Definitions.CITY:
                        salesOrder.ShipTo.City = node.InnerText;
                        continue;
                    case Definitions.POSTALCODE:
                        salesOrder.ShipTo.PostalCode = node.InnerText;
                        continue;
                    case Definitions.COUNTRYCODE:
                        salesOrder.ShipTo.CountryCode = node.InnerText;
                        continue;                   
                }
            }
        }

        /// <summary>
        /// Copies bill-to address text and contact name into salesOrder.BillTo as given, with no
        /// customer number and no contact lookup, unlike ReadShipTo.
        /// </summary>
        private void ReadBillTo(XmlNode billToNode, SboSalesOrderData salesOrder, SboConnection conn)
        {
            for (XmlNode node = billToNode.FirstChild; node != null; node = node.NextSibling)
            {
                switch (node.Name)
                {
                    case Definitions.CONTACTNAME:
                        salesOrder.BillTo.ContactName = node.InnerText;
                        continue;
                    case Definitions.ORGANISATIONNAME:
                        salesOrder.BillTo.CardName = node.InnerText;
                        continue;
                    case Definitions.STREET:
                        salesOrder.BillTo.Street = node.InnerText;
                        continue;
                    case Definitions.CITY:
                        salesOrder.BillTo.City = node.InnerText;
                        continue;
                    case Definitions.POSTALCODE:
                        salesOrder.BillTo.PostalCode = node.InnerText;
                        continue;
                    case Definitions.COUNTRYCODE:
                        salesOrder.BillTo.CountryCode = node.InnerText;
                        continue;                 
                }
            }
        }// End ReadBillTo()
    }
}
