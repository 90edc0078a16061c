/*
 * Reads one warehouse transfer with a single query, groups its rows by business partner, and
 * builds a stockUpdate XML document. Each row can split into several lines when its user fields
 * hold values separated by '|'. Lines with the same composite key are merged by adding their
 * quantities. All rows are read into a two-level dictionary (partner code, then line key) before
 * any XML lines are written, so merging spans the whole result set. The finished document is then
 * written to a byte array and returned with a generated file name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.QualeVik.Providers;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Writes a warehouse transfer as a stockUpdate XML file with one list per business partner.
    /// </summary>
    public class SboWarehouseTransferInterface : ISboWarehouseTransferInterface
    {
        /// <summary>
        /// Only used to pass to the query helper, which is given the logger together with each
        /// query.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One output line after merging; every field comes from the first row part that created
        /// the key, and later parts with the same key only add to Quantity.
        /// </summary>
        private class SboWhsTransferLineData
        {
            public string ItemCode;
            public string ItemDescr;
            public string BatchNr;
            public string BestBeforeDate;
            /// <summary>
            /// Sum of all merged parts for one key, written out with XmlConvert so the decimal
            /// separator does not depend on the current culture.
            /// </summary>
            public double Quantity;
            public string Uom;
            public string QualityStatusCode;
            public string ReasonCode;
            public string FromTordeniaWhsCode;
            public string ToTordeniaWhsCode;
            public string PlantID;
        }

        private static class Definitions
        {
            /// <summary>
            /// Used both to format the header DocDate and as the exact format an expiry string must
            /// match when it is parsed for output.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";
        }

        /// <summary>
        /// Returns false with both outputs null when the query gives no rows; otherwise true with
        /// the UTF-8 bytes and a name built from the document number and the current time.
        /// </summary>
        public bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            var xmlDoc = new XmlDocument();

            // Both outputs are cleared first so the early return for an empty result hands back
            // nulls.
            fileBytes = null;
            fileName = null;

            // These aliases are passed to the query builder and then used to read the same columns
            // back, so both sides must use identical names.
            string fromWhsColumn = "fromWhs";
            string toWhsColumn = "toWhs";

            string query = SboCommands.GetQueryGetWhsTransferData(docEntry, fromWhsColumn, toWhsColumn, conn.DbCultureInfo);

            using (ISboRecordset rec = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                // With no rows, nothing is written and the method returns false before the XML
                // serialization below.
                if (rec.EoF) return false;

                fileBytes = null;
                // DocNum comes from the first row; the ff specifier adds hundredths of a second,
                // so repeated exports of one document get different names unless they fall in the
                // same hundredth.
                fileName = string.Format("STU_Magazijnverplaatsing_{0}_{1:yyyyMMddHHmmssff}.XML", rec["DocNum"], DateTime.Now);

                // The due date of the first row is used as the document date of every partner
                // header.
                var pstngDate = rec.GetTypedValue<DateTime>("DocDueDate");

                // create declaration
                XmlDeclaration xmldecl;
                xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement root = xmlDoc.CreateElement("stockUpdate");
                xmlDoc.AppendChild(root);

                // Outer key is the partner code from each row, so a transfer touching several
                // partners yields several lists in one file.
                TordeniaDictionary<string, TordeniaSortedDictionary<string, SboWhsTransferLineData>> cardData = new TordeniaDictionary<string, TordeniaSortedDictionary<string, SboWhsTransferLineData>>();
                while (!rec.EoF)
                {
                    string cardCode = Convert.ToString(rec["CardCode"]);
                    if (!cardData.ContainsKey(cardCode))
                    {
                        // A partner's inner dictionary is created on its first row and reused for
                        // all later rows of that partner.
                        cardData.Add(cardCode, new TordeniaSortedDictionary<string, SboWhsTransferLineData>());
                    }
                    TordeniaSortedDictionary<string, SboWhsTransferLineData> dataByCard = cardData[cardCode];

                    // These fields hold values for several lines separated by '|'; a field with
                    // only one value is treated as not split, and the row's own quantity, batch or
                    // expiry is used instead.
                    string[] quanStr = Convert.ToString(rec["U_TORDENIA_QUAN"]).Split('|');
                    string[] batcStr = Convert.ToString(rec["U_TORDENIA_BATC"]).Split('|');
                    string[] bbdtStr = Convert.ToString(rec["U_TORDENIA_BBDT"]).Split('|');
                    // A quality status with one value applies to every part.
                    string[] qysCStr = Convert.ToString(rec["U_TORDENIA_QYSC"]).Split('|');
                    // The quantity field alone sets how many lines a row produces; an empty field
                    // still gives one pass because Split returns one element.
                    for (int i = 0; i < quanStr.Length; i++)
                    {
                        string itemDescr = Convert.ToString(rec["Dscription"]);
                        // Split parts are parsed with the invariant culture, e.g. "2.5|1" gives
                        // lines of 2.5 and 1, while the unsplit case converts the row's Quantity
                        // column.
                        double quantity = quanStr.Length > 1 ? Convert.ToDouble(quanStr[i], CultureInfo.InvariantCulture) : Convert.ToDouble(rec["Quantity"]);
                        // Lines with the same description, expiry, batch, status, item and
                        // warehouses for one partner share a key, so they are merged; an unsplit
                        // expiry or batch is keyed on the row's own.
                        string key = string.Format("{0}/{1}/{2}/{3}/{4}/{5}/{6}", itemDescr, bbdtStr.Length > 1 ? bbdtStr[i] : Convert.ToString(rec["ExpDate"]), batcStr.Length > 1 ? batcStr[i] : Convert.ToString(rec["DistNumber"]),
                                                   qysCStr[qysCStr.Length > 1 ? i : 0], rec["ItemCode"], rec[fromWhsColumn], rec[toWhsColumn]);
                        if (dataByCard.ContainsKey(key))
                        {
                            // A repeated key only raises the quantity; the first part's batch,
                            // expiry, reason code and plant stay as stored.
                            dataByCard[key].Quantity += quantity;
                        }
                        else
                        {
                            SboWhsTransferLineData lineData = new SboWhsTransferLineData();
                            lineData.ItemCode = Convert.ToString(rec["ItemCode"]);
                            lineData.ItemDescr = itemDescr;

                            // An empty split batch part falls back to the row's DistNumber here,
                            // although the key above still uses the empty part, so such a line
                            // keys differently from one with the DistNumber written out.
                            lineData.BatchNr = batcStr.Length > 1 ? (string.IsNullOrEmpty(batcStr[i]) ? Convert.ToString(rec["DistNumber"]) : batcStr[i]) : Convert.ToString(rec["DistNumber"]);

                            // A split expiry value is assumed to be in yyyyMMdd already, because
                            // it is later parsed with exactly that format.
                            lineData.BestBeforeDate = bbdtStr.Length > 1 ? (string.IsNullOrEmpty(bbdtStr[i]) ? (rec.GetTypedValue<DateTime?>("ExpDate").HasValue ? rec.GetTypedValue<DateTime?>("ExpDate").Value.ToString("yyyyMMdd") : "") : bbdtStr[i]) : (rec.GetTypedValue<DateTime?>("ExpDate").HasValue ? rec.GetTypedValue<DateTime?>("ExpDate").Value.ToString("yyyyMMdd") : "");

                            lineData.Quantity = quantity;

                            lineData.Uom = Convert.ToString(rec["unitMsr"]);
                            // Same index rule as in the key: a single status value is reused for
                            // every part.
                            lineData.QualityStatusCode = qysCStr[qysCStr.Length > 1 ? i : 0];

                            // An empty reason field falls back to "SD".
                            string reasonCode = Convert.ToString(rec["U_TORDENIA_RSNC"]); //SD
                            if (string.IsNullOrEmpty(reasonCode))
                            {
                                reasonCode = "SD";
                            }
                            lineData.ReasonCode = reasonCode;

                            lineData.FromTordeniaWhsCode = Convert.ToString(rec[fromWhsColumn]);
                            lineData.ToTordeniaWhsCode = Convert.ToString(rec[toWhsColumn]);
                            // The plant is read from the FirmName column of the row.
                            lineData.PlantID = Convert.ToString(rec["FirmName"]);

                            dataByCard.Add(key, lineData);
                        }
                     }
                     rec.MoveNext();
                }

                // Each partner gets its own stockUpdateList holding one header and one line list.
                foreach (string cardCode in cardData.Keys)
                {
                    XmlElement stockUpdateList = xmlDoc.CreateElement("stockUpdateList");
                    root.AppendChild(stockUpdateList);

                    XmlElement stockUpdateHeader = xmlDoc.CreateElement("stockUpdateHeader");
                    stockUpdateList.AppendChild(stockUpdateHeader);
                    XmlElement valueElement;

                    valueElement = xmlDoc.CreateElement("localPrincipalID");
                    stockUpdateHeader.AppendChild(valueElement);
                    valueElement.AppendChild(xmlDoc.CreateTextNode(cardCode));

                    valueElement = xmlDoc.CreateElement("DocDate");
                    stockUpdateHeader.AppendChild(valueElement);
                    // Every header carries the first row's due date, formatted as yyyyMMdd.
                    valueElement.AppendChild(xmlDoc.CreateTextNode(string.Format("{0:" + Definitions.DATE_FORMAT + "}", pstngDate)));


                    XmlElement stockUpdateLineList = xmlDoc.CreateElement("stockUpdateLineList");
                    stockUpdateList.AppendChild(stockUpdateLineList);

                    // Lines are written in the enumeration order of the partner's inner
                    // dictionary, one stockUpdateLine per merged key.
                    foreach (var lineData in cardData[cardCode].Values)
                    {
                        XmlElement stockUpdateLine = xmlDoc.CreateElement("stockUpdateLine");
                        stockUpdateLineList.AppendChild(stockUpdateLine);

                        valueElement = xmlDoc.CreateElement("sku");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.ItemCode));

                        valueElement = xmlDoc.CreateElement("quantity");
                        stockUpdateLine.AppendChild(valueElement);
                        // XmlConvert gives the XML schema form of the double, e.g. 2.5 becomes
                        // "2.5" under any regional setting.
                        valueElement.AppendChild(xmlDoc.CreateTextNode(XmlConvert.ToString(lineData.Quantity)));


                        valueElement = xmlDoc.CreateElement("expiryDate");
                        stockUpdateLine.AppendChild(valueElement);
                        if (!string.IsNullOrEmpty(lineData.BestBeforeDate))
                        {
                            // ParseExact throws on any expiry that is not in yyyyMMdd, which
                            // aborts the whole export.
                            valueElement.AppendChild(xmlDoc.CreateTextNode(DateTime.ParseExact(lineData.BestBeforeDate, Definitions.DATE_FORMAT, null).ToString("yyyyMMdd")));
                        }
                        else
                        {
                            // An empty expiryDate element is still written, so every line carries
                            // the same set of elements.
                            valueElement.AppendChild(xmlDoc.CreateTextNode(""));
                        }

                        valueElement = xmlDoc.CreateElement("uom");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.Uom));

                        valueElement = xmlDoc.CreateElement("batch");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.BatchNr));

                        valueElement = xmlDoc.CreateElement("oldStatus");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.QualityStatusCode));

                        // Old and new status are written as the same value because a transfer
                        // moves stock without changing its status.
                        valueElement = xmlDoc.CreateElement("newStatus");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.QualityStatusCode));

                        valueElement = xmlDoc.CreateElement("reasonCode");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.ReasonCode));

                        valueElement = xmlDoc.CreateElement("UpdateType");
                        stockUpdateLine.AppendChild(valueElement);
                        // UpdateType is always written empty.
                        valueElement.AppendChild(xmlDoc.CreateTextNode(""));

                        valueElement = xmlDoc.CreateElement("fromStorageLocation");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.FromTordeniaWhsCode));
                        
                        valueElement = xmlDoc.CreateElement("toStorageLocation");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.ToTordeniaWhsCode));

                        valueElement = xmlDoc.CreateElement("plantId");
                        stockUpdateLine.AppendChild(valueElement);
                        valueElement.AppendChild(xmlDoc.CreateTextNode(lineData.PlantID));

                    }
                }
            }

            // XmlTextWriter with UTF8 writes a byte order mark before the declaration.
            MemoryStream strm = new MemoryStream(16384);
            XmlTextWriter textWriter = new XmlTextWriter(strm, Encoding.UTF8);
            // Save writes the declaration created above and the whole tree through the writer into
            // the memory stream.
            xmlDoc.Save(textWriter);
            // Flush pushes any buffered output into the stream before its contents are copied.
            textWriter.Flush();
            // ToArray copies everything written to the stream, whatever its current position.
            fileBytes = strm.ToArray();
            return true;
        }

    }
}
