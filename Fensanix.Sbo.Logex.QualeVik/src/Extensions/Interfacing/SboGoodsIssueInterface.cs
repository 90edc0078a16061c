/*
 * Turns one goods issue into a stock update XML message held in memory. Export runs a single query
 * for the document and returns false, with both outputs null, when the query yields no rows.
 * Otherwise it groups the rows by CardCode. A row whose pipe-separated user columns hold several
 * values is split into several output lines. When the quantity column is split, parts with the
 * same key are summed into one line. Each CardCode group then becomes one stockUpdateList with a
 * header and its lines. The whole document is serialized to UTF-8 bytes, and a file name is built
 * from the document number and the current time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Generics;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Holds no instance state beyond the shared static logger; everything Export builds lives in
    /// locals and its out parameters.
    /// </summary>
    public class SboGoodsIssueInterface : ISboGoodsIssueInterface
    {
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds one output line between reading the rows and writing the XML. Quantity is the only
        /// field changed after the line is created, when later parts merge into it.
        /// </summary>
        private class SboGoodsIssueLineData
        {
            public string ItemCode;
            public string ItemDescr;
            public string BatchNr;
            /// <summary>
            /// Expiry as yyyyMMdd text, or empty when neither the split column nor the ExpDate
            /// column supplies one.
            /// </summary>
            public string BestBeforeDate;
            public double Quantity;
            public string Uom;
            /// <summary>
            /// Written out as oldStatus; with a single status value, every part of the row shares
            /// it.
            /// </summary>
            public string QualityStatusCode;
            public string ReasonCode;
            public string TordeniaWhsCode;
            public string PlantId;
        }

        private static class Definitions
        {
            /// <summary>
            /// Formats the ExpDate column and also checks split-column expiry strings when writing,
            /// so both sources have to follow this pattern.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";
        }

        #region (public) bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)

        /// <summary>
        /// Returns false only when the query returns no rows. The XML is built solely from the rows
        /// read here; conn supplies the query culture and runs the query.
        /// </summary>
        public bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            XmlDocument xmlDoc = new XmlDocument();

            // Out parameters must be assigned before the early return below can leave the method.
            fileBytes = null;
            fileName = null;

            string query = SboCommands.GetQueryGetGoodsIssueData(docEntry, conn.DbCultureInfo);

            using (ISboRecordset rec = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
            {
                if (rec.EoF)
                {
                    return false;
                }

                fileBytes = null;
                // Takes DocNum from the first row and the local clock to hundredths of a second.
                // Two exports of the same document within the same hundredth therefore produce the
                // same name.
                fileName = String.Format("STU_StockTransacties_{0}_{1:yyyyMMddHHmmssff}.XML", rec["DocNum"], DateTime.Now);

                // Read once from the first row and written into every group header, so all groups
                // carry the same date.
                DateTime docDate = rec.GetTypedValue<DateTime>("DocDate");

                XmlNode docNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmlDoc.AppendChild(docNode);

                XmlElement stockUpdateElement = xmlDoc.CreateElement("stockUpdate");
                xmlDoc.AppendChild(stockUpdateElement);

                // The outer key is CardCode, giving one stockUpdateList per distinct value. Each
                // inner dictionary maps a merge key to its line, and the order of its Values is
                // the order the lines are written.
                TordeniaDictionary<string, TordeniaSortedDictionary<string, SboGoodsIssueLineData>> dictLocalPrincipalIdToLines
                    = new TordeniaDictionary<string, TordeniaSortedDictionary<string, SboGoodsIssueLineData>>();

                while (!rec.EoF)
                {
                    string localPrincipalId = Convert.ToString(rec["CardCode"]);
                    if (!dictLocalPrincipalIdToLines.ContainsKey(localPrincipalId))
                    {
                        dictLocalPrincipalIdToLines.Add(localPrincipalId, new TordeniaSortedDictionary<string, SboGoodsIssueLineData>());
                    }

                    TordeniaSortedDictionary<string, SboGoodsIssueLineData> dictLineDataToLineNum = dictLocalPrincipalIdToLines[localPrincipalId];

                    int lineNum = Convert.ToInt32(rec["LineNum"]);
                    // Each user column may hold several values separated by '|'. A column with no
                    // '|' gives a one-element array, and the code then uses the row's own columns
                    // instead of a split part.
                    string[] qtys = Convert.ToString(rec["U_TORDENIA_QUAN"]).Split('|');
                    string[] batchArray = Convert.ToString(rec["U_TORDENIA_BATC"]).Split('|');
                    string[] expDateArray = Convert.ToString(rec["U_TORDENIA_BBDT"]).Split('|');
                    string[] statusArray = Convert.ToString(rec["U_TORDENIA_QYSC"]).Split('|');

                    // The longer of the status and quantity columns sets how many output lines a row
                    // gives; a single status applies to every part. The other split arrays must
                    // have at least as many entries, or indexing throws.
                    for (int i = 0; i < Math.Max(statusArray.Length, qtys.Length); i++)
                    {
                        string itemDescr = Convert.ToString(rec["Dscription"]);
                        // For example, U_TORDENIA_QUAN '2.5|1' gives 2.5 and then 1, parsed with
                        // the invariant culture so '.' is the decimal point. A single value falls
                        // back to the row's Quantity column.
                        double qty = qtys.Length > 1 ? Convert.ToDouble(qtys[i], CultureInfo.InvariantCulture) : Convert.ToDouble(rec["Quantity"]);
                        string key = String.Format("{0}/{1}/{2}/{3}/{4}",
                                                   itemDescr,
                                                   expDateArray.Length > 1 ? expDateArray[i] : "",
                                                   batchArray.Length > 1 ? batchArray[i] : "",
                                                   statusArray[statusArray.Length > 1 ? i : 0],
                                                   lineNum);


                        // A repeated key is merged when the quantity is split, also when batch or
                        // expiry is not.
                        if (dictLineDataToLineNum.ContainsKey(key) && qtys.Length > 1)
                        {
                            // For example, quantities '2|3' with no split batch, expiry or status
                            // build the key 'Milk///OK/3' twice, so one line with quantity 5
                            // results. It keeps the batch and expiry of the first part.
                            dictLineDataToLineNum[key].Quantity += qty;
                        }
                        else
                        {
                            SboGoodsIssueLineData lineData = new SboGoodsIssueLineData();
                            lineData.ItemCode = Convert.ToString(rec["ItemCode"]);
                            lineData.ItemDescr = itemDescr;
                            // An empty split part, or a column that is not split at all, falls
                            // back to the row's DistNumber.
                            lineData.BatchNr = batchArray.Length > 1 ? String.IsNullOrEmpty(batchArray[i]) ? Convert.ToString(rec["DistNumber"]) : batchArray[i] : Convert.ToString(rec["DistNumber"]);
                            // Expiry follows the same fallback. A non-empty split part is kept
                            // exactly as given; otherwise the ExpDate column is formatted as
                            // yyyyMMdd, and a null ExpDate gives an empty string.
                            lineData.BestBeforeDate = expDateArray.Length > 1 ? String.IsNullOrEmpty(expDateArray[i]) ? rec.GetTypedValue<DateTime?>("ExpDate").HasValue ? rec.GetTypedValue<DateTime?>("ExpDate").Value.ToString(Definitions.DATE_FORMAT) : "" : expDateArray[i] : rec.GetTypedValue<DateTime?>("ExpDate").HasValue ? rec.GetTypedValue<DateTime?>("ExpDate").Value.ToString(Definitions.DATE_FORMAT) : "";
                            lineData.Quantity = qty;
                            lineData.Uom = Convert.ToString(rec["unitMsr"]);
                            lineData.QualityStatusCode = statusArray[statusArray.Length > 1 ? i : 0];

                            string reasonCode = Convert.ToString(rec["U_TORDENIA_RSNC"]);
                            if (string.IsNullOrEmpty(reasonCode))
                            {
                                // Lines without a reason code get SD.
                                reasonCode = "SD";
                            }

                            lineData.ReasonCode = reasonCode;
                            lineData.TordeniaWhsCode = rec.GetTypedValue<string>("TordeniaWhsCode");
                            lineData.PlantId = rec.GetTypedValue<string>("FirmName");

                            dictLineDataToLineNum.Add(key, lineData);
                        }
                    }

                    rec.MoveNext();
                }

                // Each CardCode group gets its own stockUpdateList: a header with localPrincipalID
                // and the document date, followed by a line list.
                foreach (string localPrincipalId in dictLocalPrincipalIdToLines.Keys)
                {
                    XmlElement stockUpdateListElement = xmlDoc.CreateElement("stockUpdateList");
                    stockUpdateElement.AppendChild(stockUpdateListElement);

                    XmlElement stockUpdateHeaderElement = xmlDoc.CreateElement("stockUpdateHeader");
                    stockUpdateListElement.AppendChild(stockUpdateHeaderElement);

                    XmlElement currElement = xmlDoc.CreateElement("localPrincipalID");
                    stockUpdateHeaderElement.AppendChild(currElement);
                    currElement.AppendChild(xmlDoc.CreateTextNode(localPrincipalId));

                    currElement = xmlDoc.CreateElement("DocDate");
                    stockUpdateHeaderElement.AppendChild(currElement);
                    // Uses the same yyyyMMdd pattern as the expiry dates on the lines.
                    currElement.AppendChild(xmlDoc.CreateTextNode(String.Format("{0:yyyyMMdd}", docDate)));

                    XmlElement stockUpdateLineListElement = xmlDoc.CreateElement("stockUpdateLineList");
                    stockUpdateListElement.AppendChild(stockUpdateLineListElement);

                    foreach (SboGoodsIssueLineData lineData in dictLocalPrincipalIdToLines[localPrincipalId].Values)
                    {
                        XmlElement stockUpdateLineElement = xmlDoc.CreateElement("stockUpdateLine");
                        stockUpdateLineListElement.AppendChild(stockUpdateLineElement);

                        currElement = xmlDoc.CreateElement("sku");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.ItemCode));

                        currElement = xmlDoc.CreateElement("quantity");
                        stockUpdateLineElement.AppendChild(currElement);
                        // XmlConvert writes the double independent of culture, so 5 becomes '5'
                        // and 2.5 becomes '2.5'.
                        currElement.AppendChild(xmlDoc.CreateTextNode(XmlConvert.ToString(lineData.Quantity)));

                        currElement = xmlDoc.CreateElement("expiryDate");
                        stockUpdateLineElement.AppendChild(currElement);
                        // Parsing and reformatting makes any split-column expiry that is not
                        // exactly yyyyMMdd throw a FormatException, which ends the export. An
                        // empty value writes an empty element instead.
                        if (!String.IsNullOrEmpty(lineData.BestBeforeDate))
                            currElement.AppendChild(xmlDoc.CreateTextNode(DateTime.ParseExact(lineData.BestBeforeDate, Definitions.DATE_FORMAT, null).ToString(Definitions.DATE_FORMAT)));
                        else
                            currElement.AppendChild(xmlDoc.CreateTextNode(""));

                        currElement = xmlDoc.CreateElement("uom");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.Uom));

                        currElement = xmlDoc.CreateElement("batch");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.BatchNr));

                        currElement = xmlDoc.CreateElement("oldStatus");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.QualityStatusCode));

                        // newStatus and toStorageLocation are always written empty, and UpdateType
                        // is always QN, whatever the row holds.
                        currElement = xmlDoc.CreateElement("newStatus");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(""));

                        currElement = xmlDoc.CreateElement("reasonCode");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.ReasonCode));

                        currElement = xmlDoc.CreateElement("UpdateType");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode("QN"));

                        currElement = xmlDoc.CreateElement("fromStorageLocation");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.TordeniaWhsCode));

                        currElement = xmlDoc.CreateElement("toStorageLocation");
                        stockUpdateLineElement.AppendChild(currElement);

                        currElement = xmlDoc.CreateElement("plantId");
                        stockUpdateLineElement.AppendChild(currElement);
                        currElement.AppendChild(xmlDoc.CreateTextNode(lineData.PlantId));
                    }
                }
            }

            // Encoding.UTF8 makes the writer emit a byte order mark ahead of the declaration.
            // Flush is needed so that buffered output reaches the stream before ToArray copies it.
            MemoryStream ms = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8);

            xmlDoc.Save(writer);
            writer.Flush();
            fileBytes = ms.ToArray();

            return true;
        }


        #endregion (public) bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
    }
}
