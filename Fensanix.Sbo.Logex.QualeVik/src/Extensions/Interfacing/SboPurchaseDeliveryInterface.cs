/*
 * Turns a purchase delivery into a goods-receipt XML file and returns it as bytes plus a file
 * name. Export first reads the delivery's export flag and stops with false when it is already "Y";
 * otherwise ExportPGR runs the line query and writes the header from the first row. ExportPGR then
 * merges batch-split line parts that share a key into single receipt lines and attaches serial
 * numbers gathered per delivery line by GetSerialNumbersByBaseLine. Export itself only reads the
 * flag and never sets it. Every import and file-listing member throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Text;
using System.Transactions;
using System.Xml;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Utilities;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Data.Utilities;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.Providers;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Only the export direction is implemented. Instances keep no state between calls, so each
    /// Export call builds its own XmlDocument and providers from the connection it is given.
    /// </summary>
    public class SboPurchaseDeliveryInterface : ISboPurchaseDeliveryInterface
    {
        /// <summary>
        /// One logger for the class, named after the declaring type and passed to every recordset
        /// query so query failures are logged under this class.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        #region TORDENIA PGR Export Methods

        /// <summary>
        /// Export a SAP Purchase Delivery iw form of a XML with this format:
        ///<purchaseGoodsReceipt>
        ///    <receiptHeader>
        ///        <orderNumber />
        ///        <localPrincipalID />
        ///        <receiptNoteNumber />
        ///        <receiptDate />
        ///        <comments />
        ///    </receiptHeader>
        ///    <receiptLineList>
        ///        <receiptLine>
        ///            <sku />
        ///            <uom />
        ///            <quantity />
        ///            <warehouseCode />
        ///            <batch />
        ///            <expiryDate />
        ///            <status />
        ///            <itemDescription />
        ///            <asnLineID />
        ///            <vendorCode />
        ///            <SerialNumberList>
        ///                <SerialNumber />
        ///            </SerialNumberList>
        ///        </receiptLine>
        ///    </receiptLineList>
        ///</purchaseGoodsReceipt>
        /// </summary>
        /// <param name="data">Purchase Delivery doc entry</param>
        /// <param name="fileBytes">if the return value is true, here are the bytes of the xml file</param>
        /// <param name="fileName">if the return value is true, here is the name of the xml file</param>
        /// <param name="conn">SBO connection to run the queries</param>
        /// <returns>True if the export was made, false if the export was not necesarry (if the PGR was already exported)</returns>
        public bool Export(SboPurchaseDeliveryData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            // Both out parameters must be assigned before the early return, so a false result
            // always comes back with null bytes and a null name.
            fileBytes = null;
            fileName = null;

            // check if PGR was already exported - if yes, do not do anything
            string query = SboCommands.GetQueryGetPurchaseDeliveryExportFlag(data.DocEntry, conn.DbCultureInfo);
            // Only the current row's flag is read, which is the first row the query returns; the
            // recordset is disposed when the using block ends, including on the early return.
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // if flag was already set, export is not necessary
                if (Convert.ToString(rs["U_TORDENIA_MOV_EPGR"]) == "Y")
                {
                    // Already exported: nothing is built and both outputs stay null.
                    return false;
                }

            }

            // Both outputs have already been set to null, and ExportPGR assigns them again before
            // true is returned.
            int delDocEntry = data.DocEntry;

            // start filling in information
            ExportPGR(delDocEntry, out fileBytes, out fileName, conn);

            return true;
        }


        /// <summary>
        /// Builds the whole document in memory from one pass over the delivery line recordset, then
        /// serializes it. Header fields are read before the loop moves the cursor, so they come
        /// from the first line row.
        /// </summary>
        private void ExportPGR(int deliveryDocEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            // Serial numbers are loaded up front and keyed by delivery line number, so the
            // per-line loop below only needs dictionary lookups.
            TordeniaDictionary<int, Collection<string>> serialNumbersByBaseLine = GetSerialNumbersByBaseLine(deliveryDocEntry, conn);
            // get for each line the SBO items transactional info key
            TordeniaItemTransactionalInfoProvider transInfoP = new TordeniaItemTransactionalInfoProvider(conn);

            XmlDocument doc = new XmlDocument();
            // The same query supplies both the header columns and one row per delivery line.
            string query = SboCommands.GetQueryGetPurchaseDeliveryData(deliveryDocEntry, null, conn.DbCultureInfo);
            // The file name embeds DocNum and the local time to hundredths of a second ("ff"), so
            // two exports of the same delivery normally get different names.
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // create the file name
                fileName = String.Format("PGR_{0}_{1:yyyyMMddHHmmssff}.XML", rs["DocNum"], DateTime.Now);

                // xml header
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(xmldecl);

                // main element
                XmlElement purchaseGoodsReceipt = doc.CreateElement("purchaseGoodsReceipt");
                doc.AppendChild(purchaseGoodsReceipt);

                // "header" element
                XmlElement receiptHeader = doc.CreateElement("receiptHeader");
                purchaseGoodsReceipt.AppendChild(receiptHeader);

                XmlElement el = doc.CreateElement("orderNumber");
                receiptHeader.AppendChild(el);
                el.AppendChild(doc.CreateTextNode(Convert.ToString(rs["NumAtCard"])));

                el = doc.CreateElement("localPrincipalID");
                receiptHeader.AppendChild(el);
                el.AppendChild(doc.CreateTextNode(Convert.ToString(rs["CardCode"])));

                el = doc.CreateElement("receiptNoteNumber");
                receiptHeader.AppendChild(el);
                el.AppendChild(doc.CreateTextNode(Convert.ToString(rs["DocNum"])));

                el = doc.CreateElement("receiptDate");
                receiptHeader.AppendChild(el);
                // DocDate is written as an eight-digit year-month-day string with no separators.
                el.AppendChild(doc.CreateTextNode(Convert.ToDateTime(rs["DocDate"]).ToString("yyyyMMdd")));

                el = doc.CreateElement("comments");
                receiptHeader.AppendChild(el);
                el.AppendChild(doc.CreateTextNode(Convert.ToString(rs["Comments"])));

                XmlElement receiptLineList = doc.CreateElement("receiptLineList");
                purchaseGoodsReceipt.AppendChild(receiptLineList);

                // it is a SortedDictionary because we need a key
                TordeniaSortedDictionary<string, ExportPGRForDelivery.SboPurchaseDeliveryLineData> linesDictionary = new TordeniaSortedDictionary<string, ExportPGRForDelivery.SboPurchaseDeliveryLineData>();
                // add the batches
                while (!rs.EoF)
                {
                    // get the batch quantities and numbers
                    string[] batchQuantity = Convert.ToString(rs["U_TORDENIA_QUAN"]).Split(new[] { '|' });
                    string[] batches = Convert.ToString(rs["U_TORDENIA_BATC"]).Split(new[] { '|' });
                    // The second batch number is split like the others but is not part of the line
                    // key or the XML; it is kept only for the transactional-info lookup made later
                    // for each line.
                    string[] batchesNr2 = Convert.ToString(rs["U_TORDENIA_BAT2"]).Split(new[] { '|' });
                    string[] bestBeforeDates = Convert.ToString(rs["U_TORDENIA_BBDT"]).Split(new[] { '|' });
                    string[] qualityStatuses = Convert.ToString(rs["U_TORDENIA_QYSC"]).Split(new[] { '|' });

                    // if it is not managed by batch, the otputs will have only 1 part
                    int loopCount = batchQuantity.Length;
                    // The loop runs over the quantity parts. The batch, second batch, best-before
                    // and status fields are read at the same index, so each must have at least as
                    // many parts as U_TORDENIA_QUAN, or indexing throws.
                    for (int batchIndex = 0; batchIndex < loopCount; batchIndex++)
                    {
                        // The description is the same for every part of a row and becomes the
                        // first segment of the merge key.
                        string itemDescr = Convert.ToString(rs["Dscription"]);
                        // A split field with several parts gives each part its own quantity,
                        // parsed with the invariant culture. Example: "4|6" gives parts 4 and 6.
                        // An empty field splits into one empty part, so the whole row's Quantity
                        // is used instead.
                        double quantity = batchQuantity.Length > 1 ? Convert.ToDouble(batchQuantity[batchIndex], CultureInfo.InvariantCulture) : Convert.ToDouble(rs["Quantity"]);
                        // item description, best before date, batch number, quality status, asn line id, item code, warehouse
                        string lineKey = String.Format("{0}/{1}/{2}/{3}/{4}/{5}/{6}", itemDescr, bestBeforeDates[batchIndex], batches[batchIndex], qualityStatuses[batchIndex], Convert.ToString(rs["U_TORDENIA_DR_SAL_LINENUM"]), rs["ItemCode"], rs["WhsCode"]);

                        // if already exit, sum up
                        if (linesDictionary.ContainsKey(lineKey))
                        {
                            // Parts whose key matches are summed. Example: delivery rows 3 and 5
                            // for the same item, batch, date, status, ASN line and warehouse, with
                            // quantities 3 and 5, become one receipt line of 8 whose BaseLines are
                            // [3, 5].
                            linesDictionary[lineKey].Quantity += quantity;
                            // The same row can feed one key more than once when two of its parts
                            // repeat the batch values. The line number is stored only once so its
                            // serial numbers are not written twice.
                            if (!linesDictionary[lineKey].BaseLines.Contains((Convert.ToInt32(rs["LineNum"]))))
                            {
                                linesDictionary[lineKey].BaseLines.Add((Convert.ToInt32(rs["LineNum"])));
                            }
                        }
                        else
                        {
                            // The unit, second batch number and firm name are not in the key, so a
                            // merged line keeps the values of the first part that created it.
                            ExportPGRForDelivery.SboPurchaseDeliveryLineData lineData = new ExportPGRForDelivery.SboPurchaseDeliveryLineData
                            {
                                BaseLines = new List<int?>(),
                                ItemCode = Convert.ToString(rs["ItemCode"]),
                                ItemDescr = itemDescr,
                                BatchNr = batches[batchIndex],
                                BatchNr2 = batchesNr2[batchIndex],
                                BestBeforeDate = bestBeforeDates[batchIndex],
                                Quantity = quantity,
                                Uom = Convert.ToString(rs["unitMsr"]),
                                QualityStatusCode = qualityStatuses[batchIndex],
                                FirmName = Convert.ToString(rs["FirmName"]),
                                WhsCode = Convert.ToString(rs["WhsCode"]),
                            };
                            lineData.BaseLines.Add(Convert.ToInt32(rs["LineNum"]));
                            // The ASN line value is also the key's fifth segment, so every part
                            // merged here shares it.
                            lineData.AsnID = Convert.ToString(rs["U_TORDENIA_DR_SAL_LINENUM"]);

                            linesDictionary.Add(lineKey, lineData);
                        }
                    }

                    rs.MoveNext();
                }

                // One receiptLine element is written per merged entry, not per delivery row.
                foreach (var lineData in linesDictionary.Values)
                {
                    // *** LINE
                    XmlElement receiptLine = doc.CreateElement("receiptLine");
                    receiptLineList.AppendChild(receiptLine);
                    // ****** SKU
                    XmlElement sku = doc.CreateElement("sku");
                    receiptLine.AppendChild(sku);
                    sku.AppendChild(doc.CreateTextNode(lineData.ItemCode));
                    // ****** UOM
                    XmlElement uom = doc.CreateElement("uom");
                    receiptLine.AppendChild(uom);
                    uom.AppendChild(doc.CreateTextNode(lineData.Uom));
                    // ****** QUANTITY
                    XmlElement receiptedQuantity = doc.CreateElement("quantity");
                    receiptLine.AppendChild(receiptedQuantity);
                    // XmlConvert writes the double in invariant form, e.g. 8.5 becomes "8.5"
                    // whatever the connection's culture.
                    receiptedQuantity.AppendChild(doc.CreateTextNode(XmlConvert.ToString(lineData.Quantity)));
                    // ****** WAREHOUSE CODE
                    XmlElement receiptWarehouseCode = doc.CreateElement("warehouseCode");
                    receiptLine.AppendChild(receiptWarehouseCode);
                    receiptWarehouseCode.AppendChild(doc.CreateTextNode(lineData.WhsCode));
                    // ****** BATCH
                    XmlElement batch = doc.CreateElement("batch");
                    receiptLine.AppendChild(batch);
                    batch.AppendChild(doc.CreateTextNode(lineData.BatchNr));
                    // ****** EXPIRY DATE
                    XmlElement expiryDate = doc.CreateElement("expiryDate");
                    receiptLine.AppendChild(expiryDate);
                    // A non-empty best-before value must match yyyyMMdd exactly or ParseExact
                    // throws FormatException and the export fails. When it matches, the date is
                    // written back in the same format.
                    if (!string.IsNullOrEmpty(lineData.BestBeforeDate))
                    {
                        expiryDate.AppendChild(doc.CreateTextNode(DateTime.ParseExact(lineData.BestBeforeDate, "yyyyMMdd", null).ToString("yyyyMMdd")));
                    }
                    else
                    {
                        // An empty text node is still added, so the expiryDate element is always
                        // present even when no date is known.
                        expiryDate.AppendChild(doc.CreateTextNode(""));
                    }

                    // ****** QUALITY STATUS
                    XmlElement qualityStatus = doc.CreateElement("status");
                    receiptLine.AppendChild(qualityStatus);
                    qualityStatus.AppendChild(doc.CreateTextNode(lineData.QualityStatusCode));
                    // ****** ITEM DESCRIPTION
                    XmlElement itemDescription = doc.CreateElement("itemDescription");
                    receiptLine.AppendChild(itemDescription);
                    itemDescription.AppendChild(doc.CreateTextNode(lineData.ItemDescr));
                    // ****** ASN LINE ID
                    XmlElement asnLineID = doc.CreateElement("asnLineID");
                    receiptLine.AppendChild(asnLineID);
                    asnLineID.AppendChild(doc.CreateTextNode(lineData.AsnID));
                    // ****** VENDOR CODE
                    XmlElement firmName = doc.CreateElement("vendorCode");
                    receiptLine.AppendChild(firmName);
                    firmName.AppendChild(doc.CreateTextNode(lineData.FirmName));

                    // ***** SERIAL NUMBERS
                    int? transactionInfoKey = transInfoP.GetItemTransactionalInfoKey(lineData.ItemCode, lineData.BatchNr, lineData.BatchNr2, !string.IsNullOrEmpty(lineData.BestBeforeDate) ? DateTime.ParseExact(lineData.BestBeforeDate, "yyyyMMdd", null) : (DateTime?)null);
                    if (!transactionInfoKey.HasValue)
                    {
                        transactionInfoKey = -1;
                    }

                    // create element for list - we need it even if no serial numbers will be available
                    XmlElement serialNumberList = doc.CreateElement("SerialNumberList");
                    // The list element is always present. It stays empty when none of the merged
                    // line's base lines has serial numbers.
                    receiptLine.AppendChild(serialNumberList);

                    // Serial numbers from every delivery line merged into this receipt line are
                    // collected under it, in BaseLines order.
                    foreach (var line in lineData.BaseLines)
                    {
                        // add also all the serial numbers
                        if (serialNumbersByBaseLine.ContainsKey(Convert.ToInt32(line)))
                        {
                            foreach (string sn in serialNumbersByBaseLine[Convert.ToInt32(line)])
                            {
                                XmlElement serialNumber = doc.CreateElement("SerialNumber");
                                serialNumberList.AppendChild(serialNumber);
                                serialNumber.AppendChild(doc.CreateTextNode(Convert.ToString(sn, CultureInfo.InvariantCulture)));
                            }
                        }
                    }
                }
            }


            // return the bytes of the XML document
            MemoryStream memorystream = new MemoryStream(16384);
            // The XML declaration created earlier declares UTF-8, and the writer encodes with
            // UTF-8 to match.
            XmlTextWriter writer = new XmlTextWriter(memorystream, Encoding.UTF8);
            doc.Save(writer);
            writer.Flush();
            // ToArray copies the stream's full contents, whatever its position. The 16384 passed
            // above is only a starting capacity, and the stream grows as needed.
            fileBytes = memorystream.ToArray();
        }


        /// <summary>
        /// Groups the serial numbers linked to the given document by the line they belong to.
        /// Entries with no BaseLine all fall under key -1. Duplicates are kept in the order the
        /// provider returns them.
        /// </summary>
        private TordeniaDictionary<int, Collection<string>> GetSerialNumbersByBaseLine(int docEntry, TordeniaDbConnection conn)
        {
            TordeniaDictionary<int, Collection<string>> ret = new TordeniaDictionary<int, Collection<string>>();
            TordeniaSerialNumberLinkToDocumentProvider snP = new TordeniaSerialNumberLinkToDocumentProvider(conn);

            // get serial numbers only for the deliveries
            Collection<SerialNumberInfo> list = snP.GetSerialNumbersInfoLinkedToDocument("20", docEntry).FullList;
            // A null list gives an empty dictionary, and ExportPGR then writes empty
            // SerialNumberList elements.
            if (list != null)
            {
                foreach (var item in list)
                {
                    int sboBaseLine = -1;
                    if (item.BaseLine.HasValue)
                    {
                        sboBaseLine = item.BaseLine.Value;
                    }
                    // The first serial number seen for a line creates that line's collection, and
                    // later ones are appended to it.
                    if (!ret.ContainsKey(sboBaseLine))
                    {
                        ret.Add(sboBaseLine, new Collection<string>());
                    }
                    ret[sboBaseLine].Add(item.SerialNumber);
                }
            }
            return ret;
        }

        #endregion


        #region ISboPurchaseDeliveryInterface Members

        /// <summary>
        /// File listing belongs to the import direction, which this class does not support.
        /// </summary>
        public string[] GetFiles(string inputPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This public overload returns a collection and is not part of the interface contract.
        /// Calling it directly also throws.
        /// </summary>
        public Collection<DocumentRef> ImportPurchaseDelivery(string filePath, SboConnection conn)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The explicit interface version is reached only through an ISboPurchaseDeliveryInterface
        /// reference, and it throws as well.
        /// </summary>
        int ISboPurchaseDeliveryInterface.ImportPurchaseDelivery(string filePath, SboConnection conn)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
