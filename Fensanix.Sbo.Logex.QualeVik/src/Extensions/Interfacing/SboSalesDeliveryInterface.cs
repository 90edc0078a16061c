/*
 * Builds a despatch-confirmation XML document for one sales delivery and returns it as UTF-8 bytes
 * with a generated file name, but only after a query shows the delivery needs exporting. Export
 * writes header fields from the document and its user fields, looks up supplier pallet IDs for
 * logistic units, and splits each line's pipe-separated batch, expiry, quantity and unit lists
 * into entries merged under a composite key. Serial numbers come from
 * GetSerialNumbersByLineNumAndBatchNr, keyed by line number and a "batch|batch2|yyyyMMdd" key that
 * must match the key Export builds for each entry. When the principal field equals the configured
 * ID, GetLineItemsLinkedToHeaderItems runs first, and component lines are folded into their header
 * item lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;


namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Of the interface members, only Export does work. GetFiles, ImportSalesDelivery and ExportAll
    /// always throw NotSupportedException.
    /// </summary>
    public class SboSalesDeliveryInterface : ISboSalesDeliveryInterface
    {
        /// <summary>
        /// One logger is shared by all instances and all methods. It is named after the declaring
        /// type, which is found through reflection on the static initializer.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Definitions for the class

        /// <summary>
        /// Constants shared by the XML writer and the component-hiding check.
        /// </summary>
        private static class Definitions
        {
            /// <summary>
            /// Used for scheduledDeliveryDate, despatchDate and expiryDate. The same pattern must
            /// match the date part of the serial batch keys built in
            /// GetSerialNumbersByLineNumAndBatchNr.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";
            public const string SUPPLIER_PALLET_ID = "supplierPalletID";
            /// <summary>
            /// This value is compared with the trimmed U_TORDENIA_DR_IMSC header field. An exact
            /// match turns on the mode in which component lines are hidden behind their header
            /// items.
            /// </summary>
            public const string PRINCIPAL_ID_FOR_HEADER_ITEM_EXPORT = "120005";
        }

        #endregion Definitions for the class

        #region Public methods

        /// <summary>
        /// Returns true and fills fileBytes and fileName only when the export-check query returns
        /// at least one row. Otherwise it returns false and both out values stay null. The
        /// connection supplies both the queries and the culture used to parse quantities.
        /// </summary>
        public bool Export(SboSalesDeliveryData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            // The out parameters are cleared first, so the no-export path leaves them null.
            fileBytes = null;
            fileName = null;

            bool needToExport;

            //check value from UDF Export flag
            string query = SboCommands.CheckExportSalesDeliveryNoteNeeded(data.DocEntry, conn.DbCultureInfo);
            using (ISboRecordset checkExportNeeded = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
            {
                // Any row at all means the delivery must be exported. The recordset is disposed
                // before any further query runs.
                needToExport = !checkExportNeeded.EoF;
            }

            if (needToExport)
            {
                // These start empty so that GetSerialNumbersByLineNumAndBatchNr and the key
                // building below can use them safely when component hiding is off. In that case no
                // line number is treated as a component.
                TordeniaDictionary<int, int> lineItemLineNumLinkToHeaderItemLineNum = new TordeniaDictionary<int, int>();
                TordeniaDictionary<int, string> lineItemLineNumLinkToHeaderItemCode = new TordeniaDictionary<int, string>();
                Collection<string> listOfHeaderItems = new Collection<string>();
                // The value is trimmed only for this comparison. The localPrincipalID element
                // below writes the untrimmed field.
                bool isChildComponentHidden = Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"]).Trim() == Definitions.PRINCIPAL_ID_FOR_HEADER_ITEM_EXPORT;
                if (isChildComponentHidden)
                {
                    // Replaces the three empty collections with maps built from the component
                    // table. Each component line number is mapped to its header line number and to
                    // its header item code, and the header item codes are listed once each.
                    GetLineItemsLinkedToHeaderItems(
                        data.DocEntry,
                        conn,
                        out lineItemLineNumLinkToHeaderItemLineNum,
                        out lineItemLineNumLinkToHeaderItemCode,
                        out listOfHeaderItems);
                }

                // This map is built once for the whole delivery. It is keyed first by delivery
                // line number, with component lines already redirected to their header line, and
                // then by the batch key.
                TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> serialNumbersLineNumBatchNr =
                    GetSerialNumbersByLineNumAndBatchNr(
                        data.DocEntry,
                        isChildComponentHidden,
                        lineItemLineNumLinkToHeaderItemLineNum,
                        lineItemLineNumLinkToHeaderItemCode,
                        listOfHeaderItems,
                        conn);

                //stores as key: the line key, value: all serialnumbers related to the line
                TordeniaDictionary<string, Collection<string>> allSerialsForItems = new TordeniaDictionary<string, Collection<string>>();

                // For example, DocNum 1234 gives "DSP_1234_" followed by the local time down to
                // hundredths of a second and ".XML". Two exports of the same document in the same
                // hundredth of a second would get the same name.
                fileName = string.Format("DSP_{0}_{1:yyyyMMddHHmmssff}.XML", data.DocNum, DateTime.Now);

                //get delivery data start
                XmlDocument doc = new XmlDocument();

                //<?xml version="1.0" encoding="UTF-8"?>
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                // The declaration must be the first child of the document, so it is appended
                // before the root element.
                doc.AppendChild(xmldecl);

                //despatchConfirmation
                XmlElement rootNode = doc.CreateElement("despatchConfirmation");
                doc.AppendChild(rootNode);

                //despatchHeader
                XmlElement despatchHeader = doc.CreateElement("despatchHeader");
                rootNode.AppendChild(despatchHeader);

                //orderNumber
                XmlElement LineNode = doc.CreateElement("orderNumber");
                despatchHeader.AppendChild(LineNode);
                XmlText LineText = doc.CreateTextNode(data.NumAtCard);
                LineNode.AppendChild(LineText);

                //localPrincipalID
                LineNode = doc.CreateElement("localPrincipalID");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"]));
                LineNode.AppendChild(LineText);

                //scheduledDeliveryDate

                LineNode = doc.CreateElement("scheduledDeliveryDate");
                despatchHeader.AppendChild(LineNode);
                // Looks up the due date by the customer reference. When no row is found, the
                // element is still written but left empty.
                DateTime? scheduledDate = GetScheduledDate(data.NumAtCard, conn);

                if (scheduledDate.HasValue)
                {
                    LineText = doc.CreateTextNode(scheduledDate.Value.ToString(Definitions.DATE_FORMAT));
                    LineNode.AppendChild(LineText);
                }

                //shipToCustomerNumber
                LineNode = doc.CreateElement("shipToCustomerNumber");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(data.CardCode);
                LineNode.AppendChild(LineText);

                //deliveryNoteNumber
                LineNode = doc.CreateElement("deliveryNoteNumber");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.DocNum));
                LineNode.AppendChild(LineText);

                //numberOfPackages
                LineNode = doc.CreateElement("numberOfPackages");
                despatchHeader.AppendChild(LineNode);
                // Written as the raw user field. The private GetNumberOfPackages method is not
                // used for this element.
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_COLLI"]));
                LineNode.AppendChild(LineText);

                //despatchDate
                LineNode = doc.CreateElement("despatchDate");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(data.DocDate.ToString(Definitions.DATE_FORMAT));
                LineNode.AppendChild(LineText);

                //Name2
                LineNode = doc.CreateElement("name2");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_NAM2"]));
                LineNode.AppendChild(LineText);

                //address2
                LineNode = doc.CreateElement("address2");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_ADR2"]));
                LineNode.AppendChild(LineText);

                //extraRemarks
                LineNode = doc.CreateElement("extraRemarks");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_EREM"]));
                LineNode.AppendChild(LineText);

                //trackingNumber
                LineNode = doc.CreateElement("trackingNumber");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_MOV_SIS_TRACKNR"]));
                LineNode.AppendChild(LineText);

                //shippedBy
                LineNode = doc.CreateElement("shippedBy");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_MOV_SIS_CARRIER"]));
                LineNode.AppendChild(LineText);

                //Textfield1
                LineNode = doc.CreateElement("TextField1");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT01"]));
                LineNode.AppendChild(LineText);

                //Textfield2
                LineNode = doc.CreateElement("TextField2");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT02"]));
                LineNode.AppendChild(LineText);

                //Textfield3
                LineNode = doc.CreateElement("TextField3");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT03"]));
                LineNode.AppendChild(LineText);

                //Textfield4
                LineNode = doc.CreateElement("TextField4");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT04"]));
                LineNode.AppendChild(LineText);

                //Textfield5
                LineNode = doc.CreateElement("TextField5");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT05"]));
                LineNode.AppendChild(LineText);

                //Textfield6
                LineNode = doc.CreateElement("TextField6");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT06"]));
                LineNode.AppendChild(LineText);

                //Textfield7
                LineNode = doc.CreateElement("TextField7");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT07"]));
                LineNode.AppendChild(LineText);

                //Textfield8
                LineNode = doc.CreateElement("TextField8");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT08"]));
                LineNode.AppendChild(LineText);

                //Textfield9
                LineNode = doc.CreateElement("TextField9");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT09"]));
                LineNode.AppendChild(LineText);

                //Textfield10
                LineNode = doc.CreateElement("TextField10");
                despatchHeader.AppendChild(LineNode);
                LineText = doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_MOV_TXT10"]));
                LineNode.AppendChild(LineText);

                //despatchLineList
                LineNode = doc.CreateElement("despatchLineList");
                // LineNode is reused from here on as the despatchLineList element. Each
                // despatchLine written in the last loop is appended to it.
                rootNode.AppendChild(LineNode);

                // Collects distinct logistic unit keys from the sub-lines of every delivery line.
                // Each key maps to its supplier pallet ID once the query below has filled it in;
                // until then the value is null.
                SortedList<int, string> luids = new SortedList<int, string>();

                foreach (SboSalesDeliveryLineData line in data.Lines)
                {
                    foreach (TordeniaDocumentLineData item in line.Lines)
                    {
                        // The ContainsKey check keeps SortedList.Add from throwing when two
                        // sub-lines share a logistic unit.
                        if (item.LUID.HasValue && !luids.ContainsKey(item.LUID.Value))
                        {
                            luids.Add(item.LUID.Value, null);
                        }
                    }
                }

                // The query runs only when at least one unit exists, so no lookup is built from an
                // empty key list. Units that the query does not return keep a null pallet ID.
                if (luids.Count > 0)
                {
                    // supplier pallet id qry
                    using (DbDataReader luidReader = conn.CreateCommand(SboCommands.GetLogUnitSupplierLogisticUnitID(luids.Keys, conn.DbCultureInfo)).ExecuteReader())
                    {
                        while (luidReader.Read())
                        {
                            luids[Convert.ToInt32(luidReader["InternalKey"])] = Convert.ToString(luidReader["SupplierLogisticUnitID"]);
                        }
                    }
                }

                // Holds the merged despatch lines, sorted by composite key. That sort order is the
                // order of the despatchLine elements in the XML.
                TordeniaSortedDictionary<string, SboSalesDeliveryLineData> lines = new TordeniaSortedDictionary<string, SboSalesDeliveryLineData>();
                foreach (SboSalesDeliveryLineData line in data.Lines)
                {
                    // The five user fields are parallel pipe-separated lists, so position k in
                    // each list describes the same batch split. An empty field splits into one
                    // empty entry, which gives a single pass with empty batch data. Every list
                    // must have at least as many entries as the quantity list.
                    string[] bestBeforeDate = Convert.ToString(line.UserFields["U_TORDENIA_BBDT"]).Split('|');
                    string[] batchList = Convert.ToString(line.UserFields["U_TORDENIA_BATC"]).Split('|');
                    string[] batch2List = Convert.ToString(line.UserFields["U_TORDENIA_BAT2"]).Split('|');
                    string[] qtyList = Convert.ToString(line.UserFields["U_TORDENIA_QUAN"]).Split('|');
                    string[] luidList = Convert.ToString(line.UserFields["U_TORDENIA_LUID"]).Split('|');
                    s_log.Info("Logging data with itemcode: " + line.ItemCode + ", linenumber: " + line.LineNr + ", quantity: " + line.Quantity);
                    // Each quantity entry becomes one candidate despatch line. For example,
                    // U_TORDENIA_QUAN "2|3" with U_TORDENIA_BATC "A|B" gives two passes: quantity
                    // 2 for batch A and quantity 3 for batch B.
                    for (int k = 0; k < qtyList.Length; k++)
                    {
                        // An empty entry means no logistic unit, so no supplier pallet is looked
                        // up. A non-empty entry must be an integer, or Convert.ToInt32 throws.
                        int? luid = string.IsNullOrEmpty(luidList[k]) ? null : (int?)Convert.ToInt32(luidList[k]);
                        string supplierPallet = null;
                        if (luid.HasValue)
                        {
                            // A unit without a found pallet ID leaves supplierPallet null. The
                            // pallet ID then forms an empty part of the key and an empty
                            // supplierPalletID element.
                            luids.TryGetValue(luid.Value, out supplierPallet);
                        }

                        // The list is used only when it has several entries, parsed in the
                        // database culture. A single entry, even a non-empty one such as "5", is
                        // ignored, and the line's own Quantity is used.
                        double qty = qtyList.Length > 1 ? Convert.ToDouble(qtyList[k], conn.DbCultureInfo) : line.Quantity;

                        // This key must match the serial keys built in
                        // GetSerialNumbersByLineNumAndBatchNr. For example, all-empty fields give
                        // "||", the key used for serials without batch data. An expiry entry such
                        // as "20240131" only matches when the field holds exactly the yyyyMMdd
                        // form.
                        string batchKey = string.Format("{0}|{1}|{2}", batchList[k], batch2List[k], bestBeforeDate[k]);
                        string serialNrs = string.Empty;

                        s_log.Info("Logging the serialnumbers with batchkey: " + batchKey);

                        // Logs every serial of the whole delivery on each pass, for diagnosis.
                        // Nothing in this loop affects the output.
                        foreach (KeyValuePair<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> headerLine in serialNumbersLineNumBatchNr)
                        {
                            foreach (KeyValuePair<string, Collection<SerialNumberInfo>> sn in headerLine.Value)
                            {
                                foreach (SerialNumberInfo detSn in sn.Value)
                                {
                                    s_log.Info("LineNumber: " + headerLine.Key + ", ItriKey: " + sn.Key + ", SerialNumber: " + detSn.SerialNumber);
                                }
                            }
                        }

                        s_log.Info("Logging the IF with itemcode: " + line.ItemCode + ", delivery linenumber: " + line.LineNr + ", with batchkey: " + batchKey);

                        // Builds a comma-separated list of the serials for this line and batch
                        // key. The list is used only for the log line below.
                        if (serialNumbersLineNumBatchNr.ContainsKey(line.LineNr) && serialNumbersLineNumBatchNr[line.LineNr].ContainsKey(batchKey))
                        {
                            foreach (SerialNumberInfo sn in serialNumbersLineNumBatchNr[line.LineNr][batchKey])
                            {
                                serialNrs += sn.SerialNumber + ", ";
                            }

                            // Drops the trailing ", ". Every collection in the map is created
                            // together with its first entry, so the string is never shorter than
                            // two characters here.
                            serialNrs = serialNrs.Substring(0, serialNrs.Length - 2);
                            s_log.Info("Linenumber: " + line.LineNr + " with serials: " + serialNrs);
                        }

                        // Entries that agree on description, expiry, batch, sales and batch line
                        // numbers, supplier pallet and component flag are merged into one despatch
                        // line. The second batch number and the item code are not part of the key.
                        // In component mode, the last part "BOM_ITEM" keeps component lines apart
                        // from other lines, so they can be picked out and removed later.
                        string key = string.Format(
                            "{0}/{1}/{2}/{3}/{4}/{5}/{6}/{7}",
                            line.ItemDescr,
                            bestBeforeDate[k],
                            batchList[k],
                            "NO_SERIAL", //Disabled. The serial number is no longer part of the aggregation key.
                            line.UserFields["U_TORDENIA_DR_SAL_LINENUM"],
                            line.UserFields["U_TORDENIA_DR_BAT_LINENUM"],
                            supplierPallet,
                            isChildComponentHidden && lineItemLineNumLinkToHeaderItemLineNum != null && lineItemLineNumLinkToHeaderItemLineNum.ContainsKey(line.LineNr) ? "BOM_ITEM" : "");

                        SboSalesDeliveryLineData dictLine;
                        // The first entry for a key creates the despatch line. Later entries with
                        // the same key reuse that line.
                        if (lines.TryGetValue(key, out dictLine))
                        {
                            // Quantities are summed only in the normal mode. With component hiding
                            // on, a repeated key keeps the quantity of its first entry.
                            if (!isChildComponentHidden)
                            {
                                dictLine.Quantity = dictLine.Quantity + qty;
                            }
                        }
                        else
                        {
                            // A deep copy is made, so the per-entry batch fields and quantity set
                            // on the copy do not change data.Lines. Other entries of the same
                            // source line stay unaffected.
                            dictLine = line.DeepCopy();
                            dictLine.UserFields["U_TORDENIA_BBDT"] = bestBeforeDate[k];
                            dictLine.UserFields["U_TORDENIA_BATC"] = batchList[k];
                            dictLine.UserFields["U_TORDENIA_BAT2"] = batch2List[k];
                            dictLine.UserFields["U_TORDENIA_SPNR"] = supplierPallet;
                            dictLine.Quantity = qty;

                            lines.Add(key, dictLine);
                        }

                        Collection<string> serialnumbers;
                        // Serials are gathered per composite key, so merged entries share one
                        // serial list. Entries that are added to an existing list are checked so
                        // the same serial number is not added twice.
                        if (allSerialsForItems.TryGetValue(key, out serialnumbers))
                        {
                            if (serialNumbersLineNumBatchNr.ContainsKey(line.LineNr) && serialNumbersLineNumBatchNr[line.LineNr].ContainsKey(batchKey))
                            {
                                foreach (SerialNumberInfo s in serialNumbersLineNumBatchNr[line.LineNr][batchKey])
                                {
                                    // A serial is skipped only when both it and the entry carry a
                                    // logistic unit and the units differ. If either one has no
                                    // unit, the serial is kept.
                                    if ((s.LUID.HasValue && luid.HasValue) && s.LUID.Value != luid.Value)
                                    {
                                        continue;
                                    }

                                    if (!serialnumbers.Contains(s.SerialNumber))
                                    {
                                        serialnumbers.Add(s.SerialNumber);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The first entry for a key starts its serial list. The list is stored
                            // even when empty, so each key in lines has a serial entry.
                            serialnumbers = new Collection<string>();
                            if (serialNumbersLineNumBatchNr.ContainsKey(line.LineNr) && serialNumbersLineNumBatchNr[line.LineNr].ContainsKey(batchKey))
                            {
                                foreach (SerialNumberInfo s in serialNumbersLineNumBatchNr[line.LineNr][batchKey])
                                {
                                    // when two logistic units have the same batch data, the serialnumber belongs to only one of them,
                                    // so it must not be linked to both.
                                    if ((s.LUID.HasValue && luid.HasValue) && s.LUID.Value != luid.Value)
                                    {
                                        continue;
                                    }

                                    serialnumbers.Add(s.SerialNumber);
                                }
                            }

                            allSerialsForItems.Add(key, serialnumbers);
                        }
                    }
                }

                // In component mode, only non-component lines are kept. Each component's batch,
                // second batch and expiry values are copied onto its header item's despatch line.
                if (isChildComponentHidden)
                {
                    // the component lines are not exported; their batch data is copied to the line of their header item.
                    TordeniaSortedDictionary<string, SboSalesDeliveryLineData> moveSalesItemsIntoHeaderItemsLines = new TordeniaSortedDictionary<string, SboSalesDeliveryLineData>();
                    foreach (string dictLineKey in lines.Keys)
                    {
                        SboSalesDeliveryLineData dictLine = lines[dictLineKey];
                        // The component map is keyed by the delivery line number. Every merged
                        // line that came from a component source line is handled here.
                        if (lineItemLineNumLinkToHeaderItemLineNum.ContainsKey(dictLine.LineNr))
                        {
                            int headerLineNum = lineItemLineNumLinkToHeaderItemLineNum[dictLine.LineNr];
                            // LastOrDefault picks the last matching line in key order, so a header
                            // item split over several batches gets the component data on only one
                            // of its lines. When several components point to the same header, the
                            // last one processed wins.
                            SboSalesDeliveryLineData headerLineItem = lines.Values.LastOrDefault(w => w.LineNr == headerLineNum);
                            if (headerLineItem != null)
                            {
                                // The header line is the same object that is stored, or will be
                                // stored, in the new dictionary. The copied values reach the
                                // output whether the header line comes before or after the
                                // component in key order.
                                headerLineItem.UserFields["U_TORDENIA_BATC"] = dictLine.UserFields["U_TORDENIA_BATC"];
                                headerLineItem.UserFields["U_TORDENIA_BAT2"] = dictLine.UserFields["U_TORDENIA_BAT2"];
                                headerLineItem.UserFields["U_TORDENIA_BBDT"] = dictLine.UserFields["U_TORDENIA_BBDT"];
                            }
                        }
                        else
                        {
                            // Non-component lines keep their original keys, so their serial lists
                            // in allSerialsForItems still match.
                            moveSalesItemsIntoHeaderItemsLines.Add(dictLineKey, dictLine);
                        }
                    }

                    // The component lines are dropped here. Their serial lists stay in
                    // allSerialsForItems but are never written.
                    lines = moveSalesItemsIntoHeaderItemsLines;
                }

                // Writes one despatchLine per merged line, in key order. Each line carries its
                // fields and the serials stored under the same key.
                foreach (string lineKey in lines.Keys)
                {
                    SboSalesDeliveryLineData dictLine = lines[lineKey];
                    XmlElement despatchLine = doc.CreateElement("despatchLine");
                    LineNode.AppendChild(despatchLine);

                    //orderLineNumber
                    XmlElement despatchLineSingle = doc.CreateElement("orderLineNumber");
                    despatchLine.AppendChild(despatchLineSingle);
                    // The order line number and batch line number come from the first source line
                    // that created this key. Both values are part of the key, so every merged
                    // entry shares them.
                    XmlText despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.UserFields["U_TORDENIA_DR_SAL_LINENUM"]));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //batchLineNumber
                    despatchLineSingle = doc.CreateElement("batchLineNumber");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.UserFields["U_TORDENIA_DR_BAT_LINENUM"]));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //sku
                    despatchLineSingle = doc.CreateElement("sku");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(dictLine.ItemCode);
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //uom
                    despatchLineSingle = doc.CreateElement("uom");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(dictLine.Uom);
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //quantity
                    despatchLineSingle = doc.CreateElement("quantity");
                    despatchLine.AppendChild(despatchLineSingle);
                    // The quantity is written in the XML invariant format, whatever the database culture.
                    despatchLineSingleText = doc.CreateTextNode(XmlConvert.ToString(dictLine.Quantity));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //batch
                    despatchLineSingle = doc.CreateElement("batch");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.UserFields["U_TORDENIA_BATC"]));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //batch2
                    despatchLineSingle = doc.CreateElement("batch2");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.UserFields["U_TORDENIA_BAT2"]));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //expiryDate
                    despatchLineSingle = doc.CreateElement("expiryDate");
                    despatchLine.AppendChild(despatchLineSingle);

                    // The "as string" cast turns a field that is not a string into null. Such a
                    // field goes to the else branch, where it is written with Convert.ToString.
                    if (!string.IsNullOrEmpty(dictLine.UserFields["U_TORDENIA_BBDT"] as string))
                    {
                        // The expiry date is parsed from yyyyMMdd and written back in the same
                        // pattern. A value in any other form makes ParseExact throw a
                        // FormatException, which stops the whole export.
                        despatchLineSingleText = doc.CreateTextNode(
                            DateTime.ParseExact(dictLine.UserFields["U_TORDENIA_BBDT"] as string, "yyyyMMdd", null).ToString(Definitions.DATE_FORMAT));
                        despatchLineSingle.AppendChild(despatchLineSingleText);
                    }
                    else
                    {
                        // Empty or null expiry values are written as an empty element, so every
                        // despatchLine has the same child elements.
                        despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.UserFields["U_TORDENIA_BBDT"]));
                        despatchLineSingle.AppendChild(despatchLineSingleText);
                    }

                    //itemDescription
                    despatchLineSingle = doc.CreateElement("itemDescription");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(dictLine.ItemDescr);
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //supplierPalletID
                    despatchLineSingle = doc.CreateElement(Definitions.SUPPLIER_PALLET_ID);
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.UserFields["U_TORDENIA_SPNR"]));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    //FreeTxt
                    despatchLineSingle = doc.CreateElement("FreeTxt");
                    despatchLine.AppendChild(despatchLineSingle);
                    despatchLineSingleText = doc.CreateTextNode(Convert.ToString(dictLine.FreeText));
                    despatchLineSingle.AppendChild(despatchLineSingleText);

                    // The SerialNumberList element is always written, even when no serials belong
                    // to this line's key.
                    XmlElement serialNumberListElement = doc.CreateElement("SerialNumberList");
                    despatchLine.AppendChild(serialNumberListElement);

                    // The key is the same composite key used in lines, which links each despatch
                    // line to its own serial list.
                    if (allSerialsForItems.ContainsKey(lineKey))
                    {
                        foreach (string serial in allSerialsForItems[lineKey])
                        {
                            despatchLineSingle = doc.CreateElement("SerialNumber");
                            serialNumberListElement.AppendChild(despatchLineSingle);
                            despatchLineSingleText = doc.CreateTextNode(serial);
                            despatchLineSingle.AppendChild(despatchLineSingleText);
                        }
                    }
                }

                //get delivery data end
                MemoryStream ms = new MemoryStream(16384);
                // The XML declaration written by the document says UTF-8, and this writer encodes
                // the text in UTF-8 to match.
                XmlTextWriter xmlWriter = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
                doc.Save(xmlWriter);

                xmlWriter.Flush();
                // Flushing before ToArray makes sure all buffered output is in the stream. Without
                // it, the returned bytes could be cut short.
                fileBytes = ms.ToArray();
                return true;
            }
            // Reached only when the export-check query returned no rows.
            return false;
        }

        //
        // collects the serial numbers of the delivery
        //
        // input params:
        // docEntry - the delivery docentry
        //
        // returns with key line, value shows the serial numbers linked to the line by batch key
        private TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> GetSerialNumbersByLineNumAndBatchNr(
            int docEntry,
            bool isChildComponentHidden,
            TordeniaDictionary<int, int> lineItemLineNumLinkToHeaderItemLineNum,
            TordeniaDictionary<int, string> lineItemLineNumLinkToHeaderItemCode,
            Collection<string> listOfHeaderItems,
            TordeniaDbConnection conn)
        {
            // Line numbers are those of the delivery lines. A component line's serials are filed
            // under its header line when component hiding is on.
            TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> serialNumberListByLinenumberAndBatchKey = new
                TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>>();

            // Header item settings are loaded only when hiding is on and at least one header item
            // exists. Otherwise the dictionary stays empty, and the component branch below is
            // never reached because the component map is empty.
            TordeniaDictionary<string, TordeniaItemInfo> headerItemInfos = new TordeniaDictionary<string, TordeniaItemInfo>();
            if (isChildComponentHidden && listOfHeaderItems.Count > 0)
            {
                TordeniaItemAllConnectionsProvider itemProvider = new TordeniaItemAllConnectionsProvider(conn);
                headerItemInfos = itemProvider.GetItemInfosInDictionary(listOfHeaderItems);
            }

            TordeniaSerialNumberLinkToDocumentProvider provider = new TordeniaSerialNumberLinkToDocumentProvider(conn);
            string docTypeCode = "15";
            // The lookup runs by document type code and document entry. FullList is checked for
            // null below.
            Collection<SerialNumberInfo> serialNumbersInDn = provider.GetSerialNumbersInfoLinkedToDocument(docTypeCode, docEntry, null).FullList;
            //15 DELIVERY NOTE

            if (serialNumbersInDn != null)
            {
                foreach (SerialNumberInfo SerialNumber in serialNumbersInDn)
                {
                    // A serial with no base line cannot be placed on any delivery line, so it is
                    // left out of the map.
                    if (SerialNumber.BaseLine == null)
                    {
                        continue;
                    }

                    int lineNumber = isChildComponentHidden && lineItemLineNumLinkToHeaderItemLineNum.ContainsKey(SerialNumber.BaseLine.Value)
                        ? lineItemLineNumLinkToHeaderItemLineNum[SerialNumber.BaseLine.Value]
                        : SerialNumber.BaseLine.Value;

                    if (serialNumberListByLinenumberAndBatchKey.ContainsKey(lineNumber) == false)
                    {
                        serialNumberListByLinenumberAndBatchKey.Add(lineNumber, new TordeniaDictionary<string, Collection<SerialNumberInfo>>());
                    }

                    // This test uses the component map even when hiding is off. In that case the
                    // map is empty, so this branch handles every serial.
                    if (!lineItemLineNumLinkToHeaderItemLineNum.ContainsKey(SerialNumber.BaseLine.Value))
                    {
                        // A serial with no ItriKey is filed under "||", the key Export builds when
                        // the batch, second batch and expiry fields are all empty.
                        if (SerialNumber.ItriKey == null)
                        {
                            string serialKey = "||";

                            if (!serialNumberListByLinenumberAndBatchKey[lineNumber].ContainsKey(serialKey))
                            {
                                serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey] = new Collection<SerialNumberInfo>();
                            }

                            serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey].Add(SerialNumber);
                        }
                        else
                        {
                            // The key has the same shape as Export's batch key. For example, batch
                            // "A", no second batch and an expiry date give "A||" followed by that
                            // date as yyyyMMdd.
                            string serialKey = string.Format("{0}|{1}|{2}", SerialNumber.BatchNumber, SerialNumber.BatchNumber2, SerialNumber.BestBeforeDate.HasValue ? SerialNumber.BestBeforeDate.Value.ToString("yyyyMMdd") : "");

                            if (!serialNumberListByLinenumberAndBatchKey[lineNumber].ContainsKey(serialKey))
                            {
                                serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey] = new Collection<SerialNumberInfo>();
                            }

                            serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey].Add(SerialNumber);
                        }
                    }
                    else
                    {
                        // this code part exists so we do not attach serial with data to an item which does not have logisticunitnumber for that date, batchnumber, secondbatchnumber

                        string headerItemCode = lineItemLineNumLinkToHeaderItemCode[SerialNumber.BaseLine.Value];
                        // The header item code comes from the component table row. The item
                        // settings come from the infos loaded for the distinct header item codes.
                        TordeniaItemInfo headerItemInfo = headerItemInfos[headerItemCode];
                        // A header item with no batch, second batch or expiry date gets its
                        // serials under "||". That key matches the header line's empty batch data
                        // in Export.
                        if (headerItemInfo.HasBatchnumber == false
                            && headerItemInfo.HasSecondBatchNumber == false
                            && headerItemInfo.HasBestBeforeDate == false)
                        {
                            string serialKey = "||";

                            if (!serialNumberListByLinenumberAndBatchKey[lineNumber].ContainsKey(serialKey))
                            {
                                serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey] = new Collection<SerialNumberInfo>();
                            }

                            serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey].Add(SerialNumber);
                        }
                        else
                        {
                            s_log.Info("The serial number is not linked to header item, because it has batchnumber, secondbatchnumber or best before date!");
                            // When the header item does carry batch data, the serial is keyed by
                            // its own batch data. It then reaches the output only if the header
                            // line has an entry with the same batch values.
                            string serialKey = string.Format("{0}|{1}|{2}", SerialNumber.BatchNumber, SerialNumber.BatchNumber2, SerialNumber.BestBeforeDate.HasValue ? SerialNumber.BestBeforeDate.Value.ToString("yyyyMMdd") : "");

                            if (!serialNumberListByLinenumberAndBatchKey[lineNumber].ContainsKey(serialKey))
                            {
                                serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey] = new Collection<SerialNumberInfo>();
                            }

                            serialNumberListByLinenumberAndBatchKey[lineNumber][serialKey].Add(SerialNumber);
                        }
                    }
                }
            }

            // Every collection in the map holds at least one serial, because each one is created
            // just before its first Add.
            return serialNumberListByLinenumberAndBatchKey;
        }

        /// <summary>
        /// Returns the DocDueDate of the first row the query returns for the customer reference, or
        /// null when there is no row.
        /// </summary>
        internal static DateTime? GetScheduledDate(string numAtCard, TordeniaDbConnection conn)
        {
            DateTime? scheduledDate = null;

            string scheduledQuery = SboCommands.GetQueryGetScheduledDate(numAtCard, conn.DbCultureInfo);

            using (ISboRecordset recordSet = SboRecordsetHelper.RunQuery(s_log, scheduledQuery, conn, null))
            {
                // Only the first row is read, so when several rows match, the query's row order
                // decides the date.
                if (!recordSet.EoF)
                {
                    scheduledDate = recordSet.GetTypedValue<DateTime>("DocDueDate");
                }
            }

            return scheduledDate;
        }

        /// <summary>
        /// Returns the DestLogUnitIdentKey of the first row for the document, or 0 when the query
        /// returns no rows.
        /// </summary>
        private int GetNumberOfPackages(int docEntry, TordeniaDbConnection conn)
        {
            int numberOfPackages = 0;

            string query = SboCommands.GetQueryGetNumberOfColli(docEntry, conn.DbCultureInfo);

            using (ISboRecordset getLogUnit = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
            {
                if (!getLogUnit.EoF)
                {
                    numberOfPackages = getLogUnit.GetTypedValue<int>("DestLogUnitIdentKey");
                }
            }

            return numberOfPackages;
        }

        /// <summary>
        /// Reads the component table for the delivery. It fills a map from component line number to
        /// header line number, a map from component line number to header item code, and a list of
        /// distinct header item codes.
        /// </summary>
        private void GetLineItemsLinkedToHeaderItems(int docEntry, TordeniaDbConnection conn, out TordeniaDictionary<int, int> lineItemLineNumLinkToHeaderItemLineNum, out TordeniaDictionary<int, string> lineItemLineNumLinkToHeaderItemCode, out Collection<string> listOfHeaderItems)
        {
            lineItemLineNumLinkToHeaderItemLineNum = new TordeniaDictionary<int, int>();
            lineItemLineNumLinkToHeaderItemCode = new TordeniaDictionary<int, string>();
            listOfHeaderItems = new Collection<string>();
            // The document entry is an int, so it is put into the SQL text directly as a number.
            string queryLineNums = string.Format("SELECT * FROM {0} WHERE {1} = {2}", "TORDENIA_MOV_COMPONENT_SALES_DELIVERY_ITEM", "DocEntry", docEntry);
            using (ISboRecordset recordset = SboRecordsetHelper.RunQuery(s_log, queryLineNums, conn, null))
            {
                while (!recordset.EoF)
                {
                    int lineNum = recordset.GetTypedValue<int>("ComponentLineNum");
                    // A row with no header line number still adds its item code to the header item
                    // list. It is left out of both maps, so its component line is treated as a
                    // normal line.
                    int? salesLineNum = recordset.GetTypedValue<int?>("SalesItemLineNum");
                    string itemCode = recordset.GetTypedValue<string>("SalesItemItemCode");
                    // The list holds each non-empty header item code once. It is passed to the
                    // item info lookup in GetSerialNumbersByLineNumAndBatchNr.
                    if (string.IsNullOrEmpty(itemCode) == false && listOfHeaderItems.Contains(itemCode) == false)
                    {
                        listOfHeaderItems.Add(itemCode);
                    }

                    if (salesLineNum != null)
                    {
                        lineItemLineNumLinkToHeaderItemLineNum.Add(lineNum, salesLineNum.Value);
                        lineItemLineNumLinkToHeaderItemCode.Add(lineNum, itemCode);
                        s_log.Info("DSP Export, Docentry: " + docEntry + ", Sales BOM itemcode: " + itemCode + ", line item's linenumber: " + lineNum);
                    }

                    // Without MoveNext, the loop would never reach EoF and would read the same row
                    // forever.
                    recordset.MoveNext();
                }
            }
        }

        /// <summary>
        /// Always throws. This implementation gives no file listing.
        /// </summary>
        public string[] GetFiles(string inputPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws. Import of sales deliveries is not handled here.
        /// </summary>
        public int ImportSalesDelivery(string filePath, SboConnection conn)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws. Only Export for a single delivery is handled here.
        /// </summary>
        public bool ExportAll(DateTime deliveryDate, TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate)
        {
            throw new NotSupportedException();
        }
        #endregion Public methods
    }
}
