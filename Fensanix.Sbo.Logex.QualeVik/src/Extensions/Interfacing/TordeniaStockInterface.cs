/*
 * Builds XML documents from stock and stock-movement query results and hands each finished
 * document to the caller's FileCompleteDelegate as a file name plus UTF-8 bytes, without writing
 * anything to disk itself. Export runs three queries in order: it first loads serial numbers in
 * stock into a lookup, then the stock query and the plant stock query each stream rows, starting a
 * new document whenever CardCode changes and passing on the previous one. ExportMove first asks
 * whether the move has goods receipt lines. If it has, it emits one purchase goods receipt
 * document with merged lines and serial numbers from GetSerialNumbersByItri; otherwise it emits
 * per-partner stock update documents for the move's quality change. All dates share the format in
 * Definitions.
 */
namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Xml;

    using Foundation.Collections;
    using Foundation.Data.Sbo;
    using Foundation.Data.Sbo.BusinessObjects;
    using Foundation.Data.Sbo.Utilities;
    using Foundation.Diagnostics;
    using Foundation.Utilities;
    using Sbo.Logex.Data;
    using Sbo.Logex.Data.Extensions.Interfacing;
    using SboCommands = Fensanix.Sbo.Logex.QualeVik.SboCommands;

    /// <summary>
    /// Exports the stock as XML files for the logistics interface
    /// </summary>
    public class TordeniaStockInterface : ITordeniaStockInterface
    {
        #region Constants

        /// <summary>
        ///   Defines the logger
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The export stock.
        /// </summary>
        /// <param name="conn">
        /// The conn.
        /// </param>
        /// <param name="fileCompleteDelegate">
        /// The file complete delegate.
        /// </param>
        /// <returns>
        /// </returns>
        public bool Export(Fensanix.Foundation.Data.Sbo.TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate)
        {
            // Serial numbers for the whole stock are loaded once, before any document is built, so
            // each stock line later needs only a dictionary lookup rather than a query of its own.
            string query = SboCommands.GetSerialNumbersInStock(conn.DbCultureInfo);
            TordeniaDictionary<string, Collection<string>> serialNumbersInStock = new TordeniaDictionary<string, Collection<string>>();

            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // Each row contributes one serial number. Rows sharing a key accumulate in the
                // same collection, and a serial number that appears in two rows is stored twice.
                while (!rs.EoF)
                {
                    string itemCode = rs.GetTypedValue<string>("ItemCode");
                    int? itriKey = rs.GetTypedValue<int?>("ItriKey");
                    // The key joins item code and ItriKey with a bar, and a missing ItriKey
                    // becomes -1. For example, item A100 with no key gives "A100|-1", so all its
                    // key-less serials share one collection.
                    string serialNumberKey = string.Format("{0}|{1}", itemCode, itriKey.HasValue ? itriKey.Value.ToString() : "-1");
                    // A collection is created only on the first row for a key and receives a
                    // serial number at once, so every stored collection holds at least one entry.
                    if (!serialNumbersInStock.ContainsKey(serialNumberKey))
                    {
                        serialNumbersInStock.Add(serialNumberKey, new Collection<string>());
                    }

                    serialNumbersInStock[serialNumberKey].Add(rs.GetTypedValue<string>("SerialNumber"));
                    // MoveNext is the only step that advances the recordset toward EoF; the loop
                    // depends on it to terminate.
                    rs.MoveNext();
                }
            }

            // Rows whose CardCode is in this list are dropped by the stock loop below. The check
            // happens in code, not in the query.
            Collection<string> cardCodeExceptionsList = new Collection<string> { "2355", "114008", "101020", "101016" };
            // These two lists are only handed to the query builder; how they narrow the result is
            // decided there.
            Collection<string> manufacturerCodeList = new Collection<string> { "103005X" };
            Collection<string> vendorsToFilterOut = new Collection<string> { "103005X" };

            query = SboCommands.GetQueryGetStock(conn.DbCultureInfo, manufacturerCodeList, vendorsToFilterOut);

            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // "<dummy>" marks that no document is open yet. The first row therefore opens a
                // document without passing anything on, and the final hand-off is skipped when no
                // row was processed. Together with fileName, doc and lineListNode it holds the
                // state of the one open per-partner document.
                string lastPartner = "<dummy>";
                string fileName = null;
                XmlDocument doc = null;
                XmlElement lineListNode = null;

                // One file per partner relies on rows of the same CardCode arriving one after
                // another. If a CardCode reappears after another partner's rows, a second file is
                // started for it.
                while (!rs.EoF)
                {
                    string cardCode = rs.GetTypedValue<string>("CardCode");
                    // Skipped rows neither open nor close a document. A skipped partner lying
                    // between two rows of the same partner therefore leaves that partner's
                    // document open.
                    if (cardCodeExceptionsList.Contains(cardCode))
                    {
                        rs.MoveNext();
                        continue;
                    }

                    // A change of partner closes the open document, if any, before opening the
                    // next. A null CardCode counts as a partner of its own and appears as NULL in
                    // the file name.
                    if (lastPartner != cardCode)
                    {
                        if (lastPartner != "<dummy>")
                        {
                            // The document is serialised into memory. Flush pushes the writer's
                            // buffered output into the stream, so ToArray returns the complete
                            // text. The delegate's third argument is null at every call in this
                            // class.
                            var stream = new MemoryStream(16384);
                            var writer = new XmlTextWriter(stream, Encoding.UTF8);
                            doc.Save(writer);
                            writer.Flush();
                            fileCompleteDelegate.Invoke(fileName, stream.ToArray(), null);
                        }

                        // The name is STK_, a 16-digit timestamp down to hundredths of a second,
                        // and the card code passed through MakeValidFileName. For example, card
                        // code 5000 gives STK_<timestamp>_PID_5000.XML.
                        fileName = string.Format(
                            "STK_{0:yyyyMMddHHmmssff}_PID_{1}.XML", 
                            DateTime.Now, 
                            (string.IsNullOrEmpty(cardCode) ? "NULL" : cardCode).MakeValidFileName());

                        // Each document is built as stockLevel > stockLevelList > stockLevelHeader
                        // plus stockLevelLineList. Later rows append their lines to lineListNode,
                        // which always points into the current doc.
                        doc = new XmlDocument();
                        XmlElement stockLevelNode = doc.CreateElement("stockLevel");
                        doc.AppendChild(stockLevelNode);

                        XmlElement stockLevelListNode = doc.CreateElement("stockLevelList");
                        stockLevelNode.AppendChild(stockLevelListNode);

                        XmlElement headerNode = doc.CreateElement("stockLevelHeader");
                        stockLevelListNode.AppendChild(headerNode);

                        XmlElement elementWithText = doc.CreateElement("localPrincipalID");
                        headerNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(cardCode));

                        // receivedDate is written as an empty element; no value is ever put into
                        // it.
                        elementWithText = doc.CreateElement("receivedDate");
                        headerNode.AppendChild(elementWithText);

                        // Once lastPartner is updated, following rows with the same card code fall
                        // through to the line-building part and append to this document.
                        lastPartner = cardCode;

                        lineListNode = doc.CreateElement("stockLevelLineList");
                        stockLevelListNode.AppendChild(lineListNode);
                    }

                    // Quantity is read twice: once as a double for the filter, and once as text
                    // through XmlConvert, which formats without culture. So 2.5 is written "2.5"
                    // whatever decimal separator the server uses.
                    double dblQuant = rs.GetTypedValue<double>("Quantity");
                    string theQuant = XmlConvert.ToString(rs.GetTypedValue<double>("Quantity"));

                    // Only positive quantities produce a line; zero and negative rows are dropped.
                    // The partner's document is still opened and handed over, possibly with an
                    // empty stockLevelLineList.
                    if (dblQuant > 0)
                    {
                        XmlElement lineNode = doc.CreateElement("stockLevelLine");
                        lineListNode.AppendChild(lineNode);

                        string itemCode = rs.GetTypedValue<string>("ItemCode");
                        // This query names the column ItemTransactionalInfoKey, while the serial
                        // query uses ItriKey. Both values go into the same key text, so they match
                        // as long as they hold the same number.
                        int? itriKey = rs.GetTypedValue<int?>("ItemTransactionalInfoKey");
                        XmlElement elementWithText = doc.CreateElement("sku");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(itemCode));

                        elementWithText = doc.CreateElement("quantity");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(theQuant));

                        // expiryDate is always emitted. It stays empty when BestBeforeDate is null
                        // and otherwise holds eight digits in DATE_FORMAT.
                        elementWithText = doc.CreateElement("expiryDate");
                        lineNode.AppendChild(elementWithText);

                        DateTime? bestBeforeDate = rs.GetTypedValue<DateTime?>("BestBeforeDate");
                        if (bestBeforeDate.HasValue)
                        {
                            elementWithText.AppendChild(doc.CreateTextNode(bestBeforeDate.Value.ToString(Definitions.DATE_FORMAT)));
                        }

                        elementWithText = doc.CreateElement("uom");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("Uom")));

                        elementWithText = doc.CreateElement("batch");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("BatchNumber")));

                        elementWithText = doc.CreateElement("status");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("QualityStatusCode")));

                        // This key must be built exactly like the key in the serial number loop
                        // above, including the -1 for a missing ItriKey; any difference makes
                        // every lookup miss.
                        string serialNumberKey = string.Format("{0}|{1}", itemCode, itriKey.HasValue ? itriKey.Value.ToString() : "-1");
                        // SerialNumberList is added only when serial numbers exist for the key.
                        // Lines without serials carry no list element at all.
                        if (serialNumbersInStock.ContainsKey(serialNumberKey) && serialNumbersInStock[serialNumberKey].Count > 0)
                        {
                            XmlElement listNode = doc.CreateElement("SerialNumberList");
                            lineNode.AppendChild(listNode);
                            foreach (string srial in serialNumbersInStock[serialNumberKey])
                            {
                                elementWithText = doc.CreateElement("SerialNumber");
                                listNode.AppendChild(elementWithText);
                                elementWithText.AppendChild(doc.CreateTextNode(srial));
                            }
                        }
                    }

                    rs.MoveNext();
                }

                // Inside the loop a document is passed on only when the partner changes, so the
                // last partner's document is handed over here. This is skipped when no row reached
                // the grouping code.
                if (lastPartner != "<dummy>")
                {
                    var streamLast = new MemoryStream(16384);
                    var writerLast = new XmlTextWriter(streamLast, Encoding.UTF8);
                    doc.Save(writerLast);
                    writerLast.Flush();
                    fileCompleteDelegate.Invoke(fileName, streamLast.ToArray(), null);
                }
            }

            // These lists go only into the plant query. Unlike the stock export, no card code is
            // skipped in code here.
            Collection<string> notProducedVendors = new Collection<string> { "2355", "116010", "116011", "116012", "114008", "101016", "101020" };
            Collection<string> plantsToFilterOut = new Collection<string> { "2355" };

            query = SboCommands.GetQueryGetStockForPlant(notProducedVendors, plantsToFilterOut, conn.DbCultureInfo);

            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // This is the same open-document state as in the stock export, declared in its own
                // scope so that nothing carries over from the previous pass.
                string lastPartner = "<dummy>";
                string fileName = null;
                XmlDocument doc = null;
                XmlElement lineListNode = null;

                while (!rs.EoF)
                {
                    string cardCode = rs.GetTypedValue<string>("CardCode");

                    // Grouping works as in the stock export: rows must arrive grouped by CardCode,
                    // and each group becomes one file.
                    if (lastPartner != cardCode)
                    {
                        if (lastPartner != "<dummy>")
                        {
                            var stream = new MemoryStream(16384);
                            var writer = new XmlTextWriter(stream, Encoding.UTF8);
                            doc.Save(writer);
                            writer.Flush();
                            fileCompleteDelegate.Invoke(fileName, stream.ToArray(), null);
                        }

                        // The STK_Plant_ prefix keeps these files apart from the stock export's
                        // STK_ files, even when both are built within the same hundredth of a
                        // second for the same partner.
                        fileName = string.Format(
                            "STK_Plant_{0:yyyyMMddHHmmssff}_PID_{1}.XML", 
                            DateTime.Now, 
                            (string.IsNullOrEmpty(cardCode) ? "NULL" : cardCode).MakeValidFileName());

                        doc = new XmlDocument();
                        XmlElement stockLevelNode = doc.CreateElement("stockLevel");
                        doc.AppendChild(stockLevelNode);

                        XmlElement stockLevelListNode = doc.CreateElement("stockLevelList");
                        stockLevelNode.AppendChild(stockLevelListNode);

                        XmlElement headerNode = doc.CreateElement("stockLevelHeader");
                        stockLevelListNode.AppendChild(headerNode);

                        XmlElement elementWithText = doc.CreateElement("localPrincipalID");
                        headerNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(cardCode));

                        // As in the stock export, receivedDate stays empty.
                        elementWithText = doc.CreateElement("receivedDate");
                        headerNode.AppendChild(elementWithText);

                        lineListNode = doc.CreateElement("stockLevelLineList");
                        stockLevelListNode.AppendChild(lineListNode);

                        lastPartner = cardCode;
                    }

                    // All columns are read before the quantity check, including for rows that are
                    // then dropped.
                    string plantId = rs.GetTypedValue<string>("FirmName");
                    string itemCode = rs.GetTypedValue<string>("ItemCode");
                    string batchNumber = rs.GetTypedValue<string>("BatchNumber");
                    string warehouse = rs.GetTypedValue<string>("TordeniaWhsCode");
                    string qualityStatus = rs.GetTypedValue<string>("QualityStatusCode");
                    double quantity = rs.GetTypedValue<double>("Quantity");

                    // Unlike the stock export, only a quantity of exactly zero is dropped here, so
                    // negative quantities do produce lines.
                    if (quantity != 0)
                    {
                        XmlElement lineNode = doc.CreateElement("stockLevelLine");
                        lineListNode.AppendChild(lineNode);

                        XmlElement elementWithText = doc.CreateElement("plantId");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(plantId));

                        // The whsCode element is always present. It is filled with TordeniaWhsCode
                        // only for the six card codes listed, and every other partner gets an
                        // empty element.
                        elementWithText = doc.CreateElement("whsCode");
                        lineNode.AppendChild(elementWithText);
                        if (cardCode == "116010" || cardCode == "116011" || cardCode == "116012"
                            || cardCode == "114008" || cardCode == "101016" || cardCode == "101020")
                        {
                            elementWithText.AppendChild(doc.CreateTextNode(warehouse));
                        }

                        // Lines here follow the order plantId, whsCode, sku, batch, quantity,
                        // status, expiryDate, and unlike the stock export they carry no uom or
                        // serial number list.
                        elementWithText = doc.CreateElement("sku");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(itemCode));

                        elementWithText = doc.CreateElement("batch");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(batchNumber));

                        elementWithText = doc.CreateElement("quantity");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(XmlConvert.ToString(quantity)));

                        elementWithText = doc.CreateElement("status");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(qualityStatus));

                        elementWithText = doc.CreateElement("expiryDate");
                        lineNode.AppendChild(elementWithText);

                        DateTime? bestBeforeDate = rs.GetTypedValue<DateTime?>("BestBeforeDate");
                        if (bestBeforeDate.HasValue)
                        {
                            elementWithText.AppendChild(doc.CreateTextNode(bestBeforeDate.Value.ToString(Definitions.DATE_FORMAT)));
                        }
                    }

                    rs.MoveNext();
                }

                // The last plant document is handed over here, for the same reason as after the
                // stock loop.
                if (lastPartner != "<dummy>")
                {
                    var streamLast = new MemoryStream(16384);
                    var writerLast = new XmlTextWriter(streamLast, Encoding.UTF8);
                    doc.Save(writerLast);
                    writerLast.Flush();
                    fileCompleteDelegate.Invoke(fileName, streamLast.ToArray(), null);
                }
            }

            // No path in this method returns false. Empty query results simply produce no files.
            return true;
        }


        /// <summary>
        /// The export move.
        /// </summary>
        /// <param name="moveDocEntry">
        /// The move doc entry.
        /// </param>
        /// <param name="conn">
        /// The conn.
        /// </param>
        /// <param name="fileCompleteDelegate">
        /// The file complete delegate.
        /// </param>
        /// <returns>
        /// </returns>
        public bool ExportMove(int moveDocEntry, Fensanix.Foundation.Data.Sbo.TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate)
        {
            // The goods receipt line query decides the branch. Any returned line exports the move
            // as a purchase goods receipt; no lines export it as a stock update with quality
            // change.
            int? destLuid = null;
            List<int> lines = new List<int>();
            string query = SboCommands.GetQueryGetGoodsReceiptLinesForMove(moveDocEntry, conn.DbCultureInfo, conn.DbTool);

            using (ISboRecordset orderHeaderRs = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // destLuid is taken from the first row only. Because lines can be non-empty only
                // when a first row existed, destLuid has a value whenever the receipt branch runs.
                if (!orderHeaderRs.EoF)
                {
                    int docEntry = orderHeaderRs.GetTypedValue<int>("DocEntry");
                    destLuid = orderHeaderRs.GetTypedValue<int>("DestLogUnitIdentKey");
                }

                // The loop starts on that same first row, so it also contributes its LineNum.
                // lines is used only to decide the branch.
                while (!orderHeaderRs.EoF)
                {
                    lines.Add(orderHeaderRs.GetTypedValue<int>("LineNum"));
                    orderHeaderRs.MoveNext();
                }
            }

            if (lines.Count > 0)
            {
                // Export PGR instead of move
                TordeniaDictionary<int, Collection<string>> serialNumbersByItri = this.GetSerialNumbersByItri(destLuid.Value, conn);
                // This branch builds a single document for the whole move, not one per partner.
                XmlDocument doc = new XmlDocument();
                string fileName;
                query = SboCommands.GetQueryGetPGRDetailsForMove(moveDocEntry, conn.DbCultureInfo, conn.DbTool);

                using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
                {
                    // The file name is read from the first row before the loop: PGR_, DocNum and a
                    // 16-digit timestamp. For example, DocNum 1042 gives PGR_1042_<timestamp>.XML.
                    fileName = string.Format("PGR_{0}_{1:yyyyMMddHHmmssff}.XML", rs.GetTypedValue<int>("DocNum"), DateTime.Now);

                    // Only this document type gets an explicit XML declaration, naming UTF-8 to
                    // match the writer's encoding.
                    XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    doc.AppendChild(declaration);

                    XmlElement receiptNode = doc.CreateElement("purchaseGoodsReceipt");
                    doc.AppendChild(receiptNode);

                    XmlElement headerNode = doc.CreateElement("receiptHeader");
                    receiptNode.AppendChild(headerNode);

                    // All header fields come from the first row of the detail query; later rows
                    // contribute only receipt lines.
                    XmlElement elementWithText = doc.CreateElement("orderNumber");
                    headerNode.AppendChild(elementWithText);
                    elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("NumAtCard")));

                    elementWithText = doc.CreateElement("localPrincipalID");
                    headerNode.AppendChild(elementWithText);
                    elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("CardCode")));

                    elementWithText = doc.CreateElement("receiptNoteNumber");
                    headerNode.AppendChild(elementWithText);
                    elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<int>("DocNum").ToString()));

                    elementWithText = doc.CreateElement("receiptDate");
                    headerNode.AppendChild(elementWithText);
                    elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<DateTime>("DocDate").ToString(Definitions.DATE_FORMAT)));

                    elementWithText = doc.CreateElement("comments");
                    headerNode.AppendChild(elementWithText);
                    elementWithText.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("Comments")));

                    XmlElement lineListNode = doc.CreateElement("receiptLineList");
                    receiptNode.AppendChild(lineListNode);

                    // deliveryLines collects one merged entry per key, built from all rows before
                    // any receiptLine is written.
                    TordeniaSortedDictionary<string, ExportPGRForDelivery.SboPurchaseDeliveryLineData> deliveryLines = new TordeniaSortedDictionary<string, ExportPGRForDelivery.SboPurchaseDeliveryLineData>();

                    // The loop begins on the same first row that filled the header, so that row
                    // also becomes a line.
                    while (!rs.EoF)
                    {
                        string itemCode = rs.GetTypedValue<string>("ItemCode");
                        string description = rs.GetTypedValue<string>("Dscription");
                        int itriKey = rs.GetTypedValue<int>("ItemTransactionalInfoKey");
                        string batchNumber = rs.GetTypedValue<string>("BatchNumber");
                        string internalBatchNumber = rs.GetTypedValue<string>("InternalBatchNumber");
                        DateTime bestBeforeDate = rs.GetTypedValue<DateTime>("BestBeforeDate");
                        double quantity = rs.GetTypedValue<double>("Quantity");
                        string uom = rs.GetTypedValue<string>("Uom");
                        string qualityStatus = rs.GetTypedValue<string>("DestQualityStatusCode");
                        string firmName = rs.GetTypedValue<string>("FirmName");
                        // The ASN line value is read through the indexer and turned into text with
                        // Convert.ToString, unlike the typed reads around it.
                        string asnId = Convert.ToString(rs["U_TORDENIA_DR_SAL_LINENUM"]);

                        // Lines of the goods receipt that share item, description, best-before
                        // date, batch, internal batch and ASN line are merged into one, and their
                        // quantities are summed. For example, two rows of 5 and 3 for the same key become one
                        // receiptLine with quantity 8. Because deliveryLines is sorted, receipt
                        // lines come out in key order, not in query order.
                        string lineKey = string.Format("{0}/{1}/{2}/{3}/{4}/{5}", itemCode, description, bestBeforeDate, batchNumber, internalBatchNumber, asnId);
                        if (deliveryLines.ContainsKey(lineKey))
                        {
                            // Only Quantity accumulates. The other fields of a merged line, such
                            // as ItriKey, Uom, status and FirmName, keep the values of the first
                            // row seen for that key.
                            deliveryLines[lineKey].Quantity += quantity;
                        }
                        else
                        {
                            ExportPGRForDelivery.SboPurchaseDeliveryLineData lineData = new ExportPGRForDelivery.SboPurchaseDeliveryLineData();
                            lineData.ItemCode = itemCode;
                            lineData.ItemDescr = description;
                            lineData.BatchNr = batchNumber;
                            lineData.BatchNr2 = internalBatchNumber;
                            lineData.ItriKey = itriKey;
                            // The best-before date is kept as DATE_FORMAT text and is parsed back
                            // when the line is written.
                            lineData.BestBeforeDate = bestBeforeDate.ToString(Definitions.DATE_FORMAT);
                            lineData.Quantity = quantity;
                            lineData.Uom = uom;
                            lineData.QualityStatusCode = qualityStatus;
                            lineData.FirmName = firmName;
                            lineData.AsnID = asnId;
                            deliveryLines.Add(lineKey, lineData);
                        }

                        rs.MoveNext();
                    }

                    // Lines are written only after every row has been read, because merging needs
                    // the full set of rows.
                    foreach (ExportPGRForDelivery.SboPurchaseDeliveryLineData lineData in deliveryLines.Values)
                    {
                        XmlElement lineNode = doc.CreateElement("receiptLine");
                        lineListNode.AppendChild(lineNode);

                        elementWithText = doc.CreateElement("sku");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.ItemCode));

                        elementWithText = doc.CreateElement("uom");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.Uom));

                        elementWithText = doc.CreateElement("quantity");
                        lineNode.AppendChild(elementWithText);
                        // The written quantity is the merged sum, formatted without culture
                        // through XmlConvert.
                        elementWithText.AppendChild(doc.CreateTextNode(XmlConvert.ToString(lineData.Quantity)));

                        elementWithText = doc.CreateElement("batch");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.BatchNr));

                        elementWithText = doc.CreateElement("expiryDate");
                        lineNode.AppendChild(elementWithText);
                        // Parsing the stored text with the same format and formatting it again
                        // yields the same eight digits. An empty stored text gives an empty
                        // expiryDate element.
                        if (!string.IsNullOrEmpty(lineData.BestBeforeDate))
                        {
                            DateTime expiryDate = DateTime.ParseExact(lineData.BestBeforeDate, Definitions.DATE_FORMAT, null);
                            elementWithText.AppendChild(doc.CreateTextNode(expiryDate.ToString(Definitions.DATE_FORMAT)));
                        }
                        else
                        {
                            elementWithText.AppendChild(doc.CreateTextNode(string.Empty));
                        }

                        elementWithText = doc.CreateElement("status");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.QualityStatusCode));

                        elementWithText = doc.CreateElement("itemDescription");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.ItemDescr));

                        elementWithText = doc.CreateElement("asnLineID");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.AsnID));

                        elementWithText = doc.CreateElement("vendorCode");
                        lineNode.AppendChild(elementWithText);
                        elementWithText.AppendChild(doc.CreateTextNode(lineData.FirmName));

                        // A line without an ItriKey is looked up under -1, so it gets serial
                        // numbers only if the serial query returned entries stored under -1.
                        int? lineItriKey = lineData.ItriKey;
                        if (!lineItriKey.HasValue)
                        {
                            lineItriKey = -1;
                        }

                        // Unlike the stock export, SerialNumberList is always emitted and stays
                        // empty when no serials exist. Serials are looked up by ItriKey alone, so
                        // merged lines sharing an ItriKey list the same serial numbers.
                        XmlElement listNode = doc.CreateElement("SerialNumberList");
                        lineNode.AppendChild(listNode);
                        if (serialNumbersByItri.ContainsKey(lineItriKey.Value))
                        {
                            foreach (string serialNumber in serialNumbersByItri[lineItriKey.Value])
                            {
                                elementWithText = doc.CreateElement("SerialNumber");
                                listNode.AppendChild(elementWithText);
                                elementWithText.AppendChild(doc.CreateTextNode(Convert.ToString(serialNumber, CultureInfo.InvariantCulture)));
                            }
                        }
                    }
                }

                // The single receipt document is serialised and handed over once, after the
                // recordset has been closed.
                var stream = new MemoryStream(16384);
                var writer = new XmlTextWriter(stream, Encoding.UTF8);
                doc.Save(writer);
                writer.Flush();
                fileCompleteDelegate.Invoke(fileName, stream.ToArray(), null);
            }
            else
            {
                // Export move with quality change
                query = SboCommands.GetQueryGetMoveWithQualityChange(moveDocEntry, conn.DbCultureInfo);

                using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
                {
                    // An empty quality-change result returns false without calling the delegate.
                    // This is the only way ExportMove reports false.
                    if (rs.EoF)
                    {
                        return false;
                    }

                    // This branch uses the same per-partner document state and grouping as Export,
                    // again relying on rows grouped by CardCode.
                    string lastPartner = "<dummy>";
                    string fileName = null;
                    XmlDocument doc = null;
                    XmlElement lineListNode = null;

                    while (!rs.EoF)
                    {
                        string cardCode = rs.GetTypedValue<string>("CardCode");

                        if (lastPartner != cardCode)
                        {
                            if (lastPartner != "<dummy>")
                            {
                                var stream = new MemoryStream(16384);
                                var writer = new XmlTextWriter(stream, Encoding.UTF8);
                                doc.Save(writer);
                                writer.Flush();
                                fileCompleteDelegate.Invoke(fileName, stream.ToArray(), null);
                            }

                            // Stock update files use the STU_ prefix with the same timestamp and
                            // card code parts as the stock files.
                            fileName = string.Format(
                                "STU_{0:yyyyMMddHHmmssff}_PID_{1}.XML", 
                                DateTime.Now, 
                                (string.IsNullOrEmpty(cardCode) ? "NULL" : cardCode).MakeValidFileName());

                            doc = new XmlDocument();
                            XmlElement stockLevelNode = doc.CreateElement("stockUpdate");
                            doc.AppendChild(stockLevelNode);

                            XmlElement stockLevelListNode = doc.CreateElement("stockUpdateList");
                            stockLevelNode.AppendChild(stockLevelListNode);

                            XmlElement headerNode = doc.CreateElement("stockUpdateHeader");
                            stockLevelListNode.AppendChild(headerNode);

                            XmlElement elementWithText = doc.CreateElement("localPrincipalID");
                            headerNode.AppendChild(elementWithText);
                            elementWithText.AppendChild(doc.CreateTextNode(cardCode));

                            // DocDate is the current date at export time in yyyyMMdd, not a date
                            // taken from the move.
                            elementWithText = doc.CreateElement("DocDate");
                            headerNode.AppendChild(elementWithText);
                            elementWithText.AppendChild(doc.CreateTextNode(string.Format("{0:yyyyMMdd}", DateTime.Now)));

                            lastPartner = cardCode;

                            lineListNode = doc.CreateElement("stockUpdateLineList");
                            stockLevelListNode.AppendChild(lineListNode);
                        }

                        // Every row becomes a line here; unlike the stock exports there is no
                        // quantity filter.
                        XmlElement lineNode = doc.CreateElement("stockUpdateLine");
                        lineListNode.AppendChild(lineNode);

                        XmlElement elementWithText1 = doc.CreateElement("sku");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("ItemCode")));

                        elementWithText1 = doc.CreateElement("quantity");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(XmlConvert.ToString(rs.GetTypedValue<double>("Quantity"))));

                        elementWithText1 = doc.CreateElement("expiryDate");
                        lineNode.AppendChild(elementWithText1);

                        DateTime? bestBeforeDate = rs.GetTypedValue<DateTime?>("BestBeforeDate");
                        // The expiry is left empty when BestBeforeDate is null or equals
                        // DateTime.MinValue, so the minimum value is treated as no date.
                        if (bestBeforeDate.HasValue && bestBeforeDate.Value > DateTime.MinValue)
                        {
                            elementWithText1.AppendChild(doc.CreateTextNode(bestBeforeDate.Value.ToString(Definitions.DATE_FORMAT)));
                        }

                        elementWithText1 = doc.CreateElement("uom");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("Uom")));

                        elementWithText1 = doc.CreateElement("batch");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("BatchNumber")));

                        elementWithText1 = doc.CreateElement("oldStatus");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("SrcQualityStatusCode")));

                        elementWithText1 = doc.CreateElement("newStatus");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("DestQualityStatusCode")));

                        // reason is a nested element holding the reason code, its name and the
                        // free text, each copied from the row as is.
                        XmlElement reasonNode = doc.CreateElement("reason");
                        lineNode.AppendChild(reasonNode);

                        elementWithText1 = doc.CreateElement("reasonCode");
                        reasonNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("ReasonCode")));

                        elementWithText1 = doc.CreateElement("reasonName");
                        reasonNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("Name")));

                        elementWithText1 = doc.CreateElement("reasonFreeText");
                        reasonNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("ReasonFreeText")));

                        // fromStorageLocation receives TordeniaWhsCode. The toStorageLocation
                        // element that follows is always written empty.
                        elementWithText1 = doc.CreateElement("fromStorageLocation");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("TordeniaWhsCode")));

                        elementWithText1 = doc.CreateElement("toStorageLocation");
                        lineNode.AppendChild(elementWithText1);

                        elementWithText1 = doc.CreateElement("plantId");
                        lineNode.AppendChild(elementWithText1);
                        elementWithText1.AppendChild(doc.CreateTextNode(rs.GetTypedValue<string>("FirmName")));

                        rs.MoveNext();
                    }

                    // The last partner's stock update document is handed over here. The EoF check
                    // above means at least one document exists at this point.
                    if (lastPartner != "<dummy>")
                    {
                        var streamLast = new MemoryStream(16384);
                        var writerLast = new XmlTextWriter(streamLast, Encoding.UTF8);
                        doc.Save(writerLast);
                        writerLast.Flush();
                        fileCompleteDelegate.Invoke(fileName, streamLast.ToArray(), null);
                    }
                }
            }

            // Reached after either branch has handed over at least one document.
            return true;
        }

        /// <summary>
        /// Builds a lookup from ItriKey to serial numbers for the given luid, used by the receipt
        /// branch of ExportMove. Each collection keeps the query's row order, and duplicate serial
        /// numbers are kept.
        /// </summary>
        private TordeniaDictionary<int, Collection<string>> GetSerialNumbersByItri(int luid, Fensanix.Foundation.Data.Sbo.TordeniaDbConnection conn)
        {
            TordeniaDictionary<int, Collection<string>> serialNumbersForDelivery = new TordeniaDictionary<int, Collection<string>>();

            string query = SboCommands.GetQueryGetSerialsByItri(luid, conn.DbCultureInfo, conn.DbTool);

            using (ISboRecordset qualitySerialRS = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                while (!qualitySerialRS.EoF)
                {
                    int itriKey = qualitySerialRS.GetTypedValue<int>("ItriKey");
                    string sn = qualitySerialRS.GetTypedValue<string>("SerialNumber");

                    // A collection is created on the first row for an ItriKey and filled at once,
                    // so no stored collection is empty.
                    if (!serialNumbersForDelivery.ContainsKey(itriKey))
                    {
                        serialNumbersForDelivery.Add(itriKey, new Collection<string>());
                    }

                    serialNumbersForDelivery[itriKey].Add(sn);

                    qualitySerialRS.MoveNext();
                }
            }

            return serialNumbersForDelivery;
        }

        /// <summary>
        /// Holds the date format shared by every method in this class.
        /// </summary>
        private static class Definitions
        {
            /// <summary>
            /// Four-digit year, two-digit month and two-digit day, with no separators. It is used
            /// for expiry and receipt dates and for parsing merged-line dates back.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";
        }

        #endregion
    }
}
