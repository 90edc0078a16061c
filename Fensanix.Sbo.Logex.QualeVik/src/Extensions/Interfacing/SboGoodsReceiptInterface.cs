/*
 * Turns one goods receipt into an XML stock update file for a warehouse. Export runs a single
 * query and reads its rows, one per receipt line. It splits the pipe-separated user fields of each
 * row into parts and files those parts under the supplier's card code, merging parts that share a
 * key. It then writes one stockUpdateList per supplier and saves the document to UTF-8 bytes. When
 * the query returns no rows, Export returns false and writes nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

using Fensanix.Foundation.Collections;

using Fensanix.Foundation.Data.Sbo;

using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Receipts whose rows carry split quantities become several stock lines, one per quantity
    /// part, unless parts merge on the same key.
    /// </summary>
    public class SboGoodsReceiptInterface : ISboGoodsReceiptInterface
    {
        /// <summary>
        /// One output stockUpdateLine, with every field already in the text form that is written.
        /// BestBeforeDate is either empty or a yyyyMMdd string, and Quantity grows when later parts
        /// merge into it.
        /// </summary>
        private class SboGoodsReceiptLineData
        {
            public string ItemCode;
            public string ItemDescr;
            public string BatchNr;
            public string BestBeforeDate;
            public double Quantity;
            public string Uom;
            public string QualityStatusCode;
            public string ReasonCode;
            public string TordeniaWhsCode;
            public string PlantId;
        }

        /// <summary>
        /// Passed to RunQuery, which receives it for each query run.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// docEntry selects the receipt, and conn supplies the database culture used to build the
        /// query. On success fileBytes holds the saved XML and fileName holds the generated name.
        /// </summary>
        public bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            XmlDocument doc = new XmlDocument();
            fileBytes = null;
            fileName = null;
            string query = SboCommands.GetQueryGetGoodsReceiptData(docEntry, conn.DbCultureInfo);

            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, conn, null))
            {
                // With no rows, nothing is produced and both outputs stay null.
                if (rs.EoF) return false;
                fileBytes = null;
                // The name uses the first row's DocNum and the local clock to hundredths of a
                // second. For example, DocNum 1050 gives STU_StockTransacties_1050_ followed by
                // the stamp and .XML.
                fileName = string.Format("STU_StockTransacties_{0}_{1:yyyyMMddHHmmssff}.XML", rs["DocNum"], DateTime.Now);
                // All suppliers share the document date taken from the first row.
                DateTime DocDate = rs.GetTypedValue<DateTime>("DocDate");

                XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(declaration);

                // The single root element. Every supplier's list is appended under it.
                XmlElement top_element = doc.CreateElement("stockUpdate");
                doc.AppendChild(top_element);

                // Lines are grouped by the supplier's card code. Each supplier becomes its own
                // stockUpdateList, with lines sorted by the merge key.
                TordeniaDictionary<string, TordeniaSortedDictionary<string, SboGoodsReceiptLineData>> lines = new TordeniaDictionary<string, TordeniaSortedDictionary<string, SboGoodsReceiptLineData>>();
                // Each pass handles one recordset row, and MoveNext at the end of the body moves
                // to the next one.
                while (!rs.EoF)
                {
                    // Rows are looked up by card code, so rows for one supplier need not be
                    // adjacent to end up in the same list.
                    string supplier = Convert.ToString(rs["CardCode"]);
                    if (!lines.ContainsKey(supplier)) lines.Add(supplier, new TordeniaSortedDictionary<string, SboGoodsReceiptLineData>());
                    TordeniaSortedDictionary<string, SboGoodsReceiptLineData> supplierLines = lines[supplier];
                    // An empty field splits into one empty entry, which counts as unsplit. When
                    // any field is split, the batch, date and quality fields must have at least as
                    // many entries as the quantity field, because they are indexed by the same i.
                    string[] qties = Convert.ToString(rs["U_TORDENIA_QUAN"]).Split(new char[] { '|' });
                    string[] batches = Convert.ToString(rs["U_TORDENIA_BATC"]).Split(new char[] { '|' });
                    string[] expDates = Convert.ToString(rs["U_TORDENIA_BBDT"]).Split(new char[] { '|' });
                    string[] qualities = Convert.ToString(rs["U_TORDENIA_QYSC"]).Split(new char[] { '|' });
                    // One pass per quantity part. An unsplit row makes exactly one pass.
                    for (int i = 0; i < qties.Length; i++)
                    {
                        // These values come from the current row, so they are the same for every
                        // part.
                        int Linenum = Convert.ToInt32(rs["LineNum"]);
                        string itemcode = Convert.ToString(rs["ItemCode"]);
                        string itemDescr = Convert.ToString(rs["Dscription"]);
                        // Split quantities are parsed with the invariant culture, so they must use
                        // "." as the decimal separator. A single entry takes the row's Quantity.
                        double quantity = qties.Length > 1 ? Convert.ToDouble(qties[i], System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDouble(rs["Quantity"]);


                        // A part that has only one entry is keyed as empty, so unsplit rows key on
                        // item, status and line number. A single quality applies to every part.
                        string key = string.Format("{0}/{1}/{2}/{3}/{4}/{5}", itemDescr, expDates.Length > 1 ? expDates[i] : "", batches.Length > 1 ? batches[i] : "", qualities[qualities.Length > 1 ? i : 0],itemcode, Linenum);
                        // Entries with a repeated key are summed, also when batch or date is not
                        // split.
                        if (supplierLines.ContainsKey(key) && qties.Length > 1)
                        {
                            // Only the quantity is added, and the first part's batch, date and
                            // status stay in place. For example, "5|3" with batches "A|A" and
                            // equal dates and status gives one line of 8.
                            supplierLines[key].Quantity += quantity;
                        }
                        else
                        {
                            // Created for the first part that has a given key within this
                            // supplier.
                            SboGoodsReceiptLineData line = new SboGoodsReceiptLineData();
                            line.ItemCode = itemcode;
                            line.ItemDescr = itemDescr;
                            // An empty split batch, or an unsplit row, falls back to the
                            // recordset's DistNumber.
                            line.BatchNr = (batches.Length > 1 ? (string.IsNullOrEmpty(batches[i]) ? Convert.ToString(rs["DistNumber"]) : batches[i]) : Convert.ToString(rs["DistNumber"]));
                            // The expiry date follows the batch rule. It comes from ExpDate
                            // formatted as yyyyMMdd, or is empty when ExpDate is null. It uses the
                            // split date only when the dates are split and the batch entry itself is
                            // non-empty.
                            line.BestBeforeDate = (batches.Length > 1 && expDates.Length > 1 ? (string.IsNullOrEmpty(batches[i]) ? rs.GetTypedValue<DateTime?>("ExpDate").HasValue ? rs.GetTypedValue<DateTime?>("ExpDate").Value.ToString("yyyyMMdd") : "" : expDates[i]) : (rs.GetTypedValue<DateTime?>("ExpDate").HasValue ? rs.GetTypedValue<DateTime?>("ExpDate").Value.ToString("yyyyMMdd") : ""));
                            // For an unsplit row this is the row's Quantity. Otherwise it is this
                            // part's parsed value.
                            line.Quantity = quantity;
                            line.Uom = Convert.ToString(rs["unitMsr"]);
                            // With one quality entry, that entry is used for every part. Otherwise
                            // the part's own entry is used.
                            line.QualityStatusCode = qualities[qualities.Length > 1 ? i : 0];
                            string reason_code = Convert.ToString(rs["U_TORDENIA_RSNC"]);
                            // A missing reason code defaults to "SD".
                            if (string.IsNullOrEmpty(reason_code)) reason_code = "SD";
                            line.ReasonCode = reason_code;
                            // Written later as fromStorageLocation.
                            line.TordeniaWhsCode = rs.GetTypedValue<string>("TordeniaWhsCode");
                            // Written later as plantId.
                            line.PlantId = rs.GetTypedValue<string>("FirmName");
                            supplierLines.Add(key, line);
                        }
                    }
                    // Must come after all parts are handled, because every rs[...] read above
                    // refers to the current row.
                    rs.MoveNext();
                }

                // Each supplier gets one list whose header holds the card code as localPrincipalID
                // and the shared document date.
                foreach (string supplier in lines.Keys)
                {
                    XmlElement list_element = doc.CreateElement("stockUpdateList");
                    top_element.AppendChild(list_element);

                    XmlElement header_element = doc.CreateElement("stockUpdateHeader");
                    list_element.AppendChild(header_element);

                    XmlElement lines_element;
                    {
                        XmlElement p = doc.CreateElement("localPrincipalID");
                        header_element.AppendChild(p);
                        p.AppendChild(doc.CreateTextNode(supplier));

                        p = doc.CreateElement("DocDate");
                        header_element.AppendChild(p);
                        // Written as yyyyMMdd. For example, the fifth of March of some year gives
                        // that year followed by 0305.
                        p.AppendChild(doc.CreateTextNode(string.Format("{0:yyyyMMdd}", DocDate)));

                        // The line list is a sibling of the header inside the same
                        // stockUpdateList, not a child of the header.
                        lines_element = doc.CreateElement("stockUpdateLineList");
                        list_element.AppendChild(lines_element);
                    }

                    // Lines are emitted in the supplier dictionary's value order, so output order
                    // depends on the merge key and not on the receipt's line order.
                    foreach (SboGoodsReceiptLineData line in lines[supplier].Values)
                    {
                        XmlElement xmlLine = doc.CreateElement("stockUpdateLine");
                        lines_element.AppendChild(xmlLine);
                        {
                            XmlElement p = doc.CreateElement("sku");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.ItemCode));
                        }
                        {
                            XmlElement p = doc.CreateElement("quantity");
                            xmlLine.AppendChild(p);
                            // XmlConvert uses the culture-free form, so 2.5 is written as "2.5"
                            // whatever the machine culture.
                            p.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.Quantity)));
                        }
                        {
                            XmlElement p = doc.CreateElement("expiryDate");
                            xmlLine.AppendChild(p);
                            if (!String.IsNullOrEmpty(line.BestBeforeDate))
                            {
                                // The date is parsed and then re-formatted, so a value that is not
                                // exactly yyyyMMdd throws here instead of being written.
                                p.AppendChild(doc.CreateTextNode(DateTime.ParseExact(line.BestBeforeDate, SboGoodsReceiptInterface.Definitions.DATE_FORMAT, null).ToString("yyyyMMdd")));
                            }
                            else
                            {
                                // With no date, the element is still emitted, holding an empty
                                // text node.
                                p.AppendChild(doc.CreateTextNode(String.Empty));
                            }
                        }
                        {
                            XmlElement p = doc.CreateElement("uom");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.Uom));
                        }
                        {
                            XmlElement p = doc.CreateElement("batch");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.BatchNr));
                        }
                        {
                            XmlElement p = doc.CreateElement("oldStatus");
                            xmlLine.AppendChild(p);
                            // Every line has an empty old status, and only the new status is
                            // filled.
                            p.AppendChild(doc.CreateTextNode(String.Empty));
                        }
                        {
                            XmlElement p = doc.CreateElement("newStatus");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.QualityStatusCode));
                        }
                        {
                            XmlElement p = doc.CreateElement("reasonCode");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.ReasonCode));
                        }
                        {
                            XmlElement p = doc.CreateElement("UpdateType");
                            xmlLine.AppendChild(p);
                            // Every line gets the same fixed update type.
                            p.AppendChild(doc.CreateTextNode("QP"));
                        }
                        {
                            XmlElement p = doc.CreateElement("fromStorageLocation");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.TordeniaWhsCode));
                        }
                        {
                            // Created with no text, so the element is always empty.
                            XmlElement p = doc.CreateElement("toStorageLocation");
                            xmlLine.AppendChild(p);
                        }
                        {
                            XmlElement p = doc.CreateElement("plantId");
                            xmlLine.AppendChild(p);
                            p.AppendChild(doc.CreateTextNode(line.PlantId));
                        }
                    }
                }
            }
            // Runs after the using block, so the recordset is already disposed and only the built
            // document is used. The 16384 is only the starting capacity of the stream.
            System.IO.MemoryStream mem_strm = new System.IO.MemoryStream(16384);
            // Encoding.UTF8 writes a byte order mark to the stream before the declaration.
            XmlTextWriter writer = new XmlTextWriter(mem_strm, System.Text.Encoding.UTF8);
            doc.Save(writer);
            writer.Flush();
            // ToArray copies only the bytes written, not the whole reserved capacity.
            fileBytes = mem_strm.ToArray();

            return true;
        }

        /// <summary>
        /// Holds the date pattern that ParseExact uses to check BestBeforeDate before it is
        /// written.
        /// </summary>
        private static class Definitions
        {
            /// <summary>
            /// This matches the output pattern, so a valid value comes out unchanged. The parse
            /// only makes malformed dates throw.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";
        }
    }
}
