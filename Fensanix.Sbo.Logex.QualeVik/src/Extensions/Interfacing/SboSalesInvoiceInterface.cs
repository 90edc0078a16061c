/*
 * Turns one sales invoice into an XML document and returns it as UTF-8 bytes, together with a file
 * name built from the document number. Export writes the header, the bill-to and ship-to blocks
 * and the totals in a fixed order. It then splits each invoice line into one entry per
 * pipe-separated value of its batch, expiry, quality and quantity user fields, merges equal
 * entries, and writes each merged entry with a recomputed line total and VAT. For every written
 * line, GetSalesOrderFromDelivery runs one query on the same connection to fill in the order
 * number. The import members throw NotSupportedException, so only export works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Diagnostics;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    public class SboSalesInvoiceInterface : ISboSalesInvoiceInterface
    {
            /// <summary>
            /// Logger keyed on this class; it is handed to SboRecordsetHelper.RunQuery so query
            /// logging is attributed to this type.
            /// </summary>
            private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// Builds the whole document in memory and returns true on every path that completes;
            /// any failure, such as a bad number or date in a user field or a failing query,
            /// surfaces as an exception rather than false.
            /// </summary>
            public bool Export(SboSalesInvoiceData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
            {
                // Both out parameters are assigned before any work so they have a value on every
                // exit; fileName is overwritten right after.
                fileBytes = null;
                fileName = null;

                // The name is INV_, the document number, an underscore, then 16 digits of local
                // time down to hundredths of a second; two exports of the same DocNum within one
                // hundredth of a second get the same name.
                fileName = String.Format("INV_{0}_{1:yyyyMMddHHmmssff}.XML", data.DocNum, DateTime.Now);

                XmlDocument doc = new XmlDocument();
                XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(declaration);

                // The root has two children in this order: InvoiceHeader, then InvoiceLineList.
                XmlElement claim_list = doc.CreateElement("InvoiceConfirmation");
                doc.AppendChild(claim_list);

                XmlElement doc_header = doc.CreateElement("InvoiceHeader");
                claim_list.AppendChild(doc_header);

                XmlElement doc_header_element = doc.CreateElement("InvoiceType");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode("INV"));

                doc_header_element = doc.CreateElement("InvoiceNumber");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.DocNum.ToString()));

                doc_header_element = doc.CreateElement("localPrincipalID");
                doc_header.AppendChild(doc_header_element);
                // Convert.ToString turns a null user field into an empty string, so the element is
                // still written with no text.
                doc_header_element.AppendChild(doc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"])));

                doc_header_element = doc.CreateElement("clientVAT");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.FederalTaxID));

                doc_header_element = doc.CreateElement("InvoiceDate");
                doc_header.AppendChild(doc_header_element);
                // Header dates are written as eight digits, year, month, day.
                doc_header_element.AppendChild(doc.CreateTextNode(data.DocDate.ToString("yyyyMMdd")));

                doc_header_element = doc.CreateElement("InvoiceDueDate");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.DocDueDate.ToString("yyyyMMdd")));

                doc_header_element = doc.CreateElement("InvoiceReference");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.NumAtCard));

                doc_header_element = doc.CreateElement("InvoiceCurrency");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.DocCur));

                doc_header_element = doc.CreateElement("PaymentTerms");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.PaymentGroup));

                // BillTo and ShipTo are nested inside InvoiceHeader and use the same child names
                // (organisationName, contactName, street, city, postcode, countryCode), so readers
                // must tell them apart by the parent element.
                XmlElement billTo_element = doc.CreateElement("BillTo");
                doc_header.AppendChild(billTo_element);

                doc_header_element = doc.CreateElement("BillToCustomerNumber");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.CardCode));

                doc_header_element = doc.CreateElement("organisationName");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.CardName));

                doc_header_element = doc.CreateElement("contactName");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.ContactName));

                doc_header_element = doc.CreateElement("street");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.Street));

                doc_header_element = doc.CreateElement("city");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.City));

                doc_header_element = doc.CreateElement("postcode");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.PostalCode));

                doc_header_element = doc.CreateElement("countryCode");
                billTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.BillTo.CountryCode));

                XmlElement shipTo_element = doc.CreateElement("ShipTo");
                doc_header.AppendChild(shipTo_element);

                doc_header_element = doc.CreateElement("ShipToCustomerNumber");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.CardCode));

                doc_header_element = doc.CreateElement("organisationName");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.CardName));

                doc_header_element = doc.CreateElement("contactName");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.ContactName));

                doc_header_element = doc.CreateElement("street");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.Street));

                doc_header_element = doc.CreateElement("city");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.City));

                doc_header_element = doc.CreateElement("postcode");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.PostalCode));

                doc_header_element = doc.CreateElement("countryCode");
                shipTo_element.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(data.ShipTo.CountryCode));

                doc_header_element = doc.CreateElement("TotalNetto");
                doc_header.AppendChild(doc_header_element);
                // Net is the gross total minus VAT; the header discount is off the gross total
                // already. For example, 121 - 21 gives 100.
                doc_header_element.AppendChild(doc.CreateTextNode(
                    XmlConvert.ToString((data.DocTotal - data.VatSum))));

                // The header discount amount is written as stored and is not used in the net
                // figure above.
                doc_header_element = doc.CreateElement("TotalDiscount");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(
                    XmlConvert.ToString(data.DiscSum)));

                doc_header_element = doc.CreateElement("TotalVAT");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(
                    XmlConvert.ToString(data.VatSum)));

                // TotalBruto is the document total as stored, so TotalNetto plus TotalVAT always
                // equals it.
                doc_header_element = doc.CreateElement("TotalBruto");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(
                    XmlConvert.ToString(data.DocTotal)));
                
                doc_header_element = doc.CreateElement("InvoiceComments");
                doc_header.AppendChild(doc_header_element);
                doc_header_element.AppendChild(doc.CreateTextNode(
                    data.Comments));

                XmlElement claim_list_items = doc.CreateElement("InvoiceLineList");
                claim_list.AppendChild(claim_list_items);

                // First pass: the merged entries are collected here by key, and the XML lines are
                // written from them in a second pass.
                TordeniaSortedDictionary<string, SboSalesInvoiceLineData> lines = new TordeniaSortedDictionary<string, SboSalesInvoiceLineData>();
                foreach (SboSalesInvoiceLineData line in data.Lines)
                {
                    // Each of these user fields holds pipe-separated values, one per batch split
                    // of the line; a field without a pipe, or an empty one, gives a single-element
                    // array.
                    string[] batches = Convert.ToString(line.UserFields["U_TORDENIA_BATC"]).Split(new char[] { '|' });
                    string[] expDates = Convert.ToString(line.UserFields["U_TORDENIA_BBDT"]).Split(new char[] { '|' });
                    string[] qualities = Convert.ToString(line.UserFields["U_TORDENIA_QYSC"]).Split(new char[] { '|' });
                    string[] qties = Convert.ToString(line.UserFields["U_TORDENIA_QUAN"]).Split(new char[] { '|' });

                    // The number of quantity values decides how many entries a line yields; with
                    // "5|3" the loop runs twice.
                    for (int i = 0; i < qties.Length; i++)
                    {
                        // With a single quantity value the field is not parsed and the line's own
                        // Quantity is used, so an empty U_TORDENIA_QUAN still gives one entry
                        // carrying the full line quantity; with several values each one is parsed
                        // with the database culture.
                        double qty = qties.Length > 1 ? Convert.ToDouble(qties[i], conn.DbCultureInfo) : line.Quantity;

                        // Lines merge only when description, expiry date, batch, quality status,
                        // invoice line number and both linked line numbers all match. Because the
                        // invoice line number is in the key, entries from two different invoice
                        // lines never merge. Entries within one line that share batch, date and
                        // status add up, so "5|3" with batches "A|A" becomes one entry of 8. The
                        // batch, date and status arrays are indexed by the quantity index, so they
                        // need at least as many entries as U_TORDENIA_QUAN.
                        string key = string.Format("{0}/{1}/{2}/{3}/{4}/{5}/{6}", line.ItemDescr, expDates[i], batches[i], qualities[i], line.LineNr.ToString(), line.UserFields["U_TORDENIA_DR_SAL_LINENUM"], line.UserFields["U_TORDENIA_DR_BAT_LINENUM"]);
                        if (lines.ContainsKey(key))
                        {
                            // A merge only adds the quantity; every other field of the first entry
                            // with this key is kept.
                            lines[key].Quantity += qty;
                        }
                        else
                        {
                            // Each new entry starts from a deep copy of the source line and then
                            // takes the single batch, expiry date and status at index i in place
                            // of the pipe-joined values, so the second pass reads plain values.
                            SboSalesInvoiceLineData tmp = line.DeepCopy();
                            tmp.UserFields["U_TORDENIA_BBDT"] = expDates[i];
                            tmp.UserFields["U_TORDENIA_BATC"] = batches[i];
                            tmp.UserFields["U_TORDENIA_QYSC"] = qualities[i];
                            tmp.Quantity = qty;
                            lines.Add(key, tmp);
                        }
                    }
                }

                // Second pass: one InvoiceLine per merged entry, so a source line split into
                // several batches yields several InvoiceLine elements.
                foreach (SboSalesInvoiceLineData line in lines.Values)
                {
                    XmlElement claim_list_item = doc.CreateElement("InvoiceLine");
                    claim_list_items.AppendChild(claim_list_item);

                    XmlElement xml_claim_item = doc.CreateElement("LineNumber");
                    claim_list_item.AppendChild(xml_claim_item);
                    // This is the source invoice line number, so the InvoiceLine elements produced
                    // from one split line share it.
                    xml_claim_item.AppendChild(doc.CreateTextNode(line.LineNr.ToString()));

                    xml_claim_item = doc.CreateElement("Sku");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(line.ItemCode));

                    xml_claim_item = doc.CreateElement("Uom");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(line.Uom));

                    xml_claim_item = doc.CreateElement("Quantity");
                    claim_list_item.AppendChild(xml_claim_item);
                    // Quantity uses XmlConvert's culture-free form, as the other numbers do.
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.Quantity)));

                    xml_claim_item = doc.CreateElement("Batch");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_BATC"])));

                    xml_claim_item = doc.CreateElement("ExpiryDate");
                    claim_list_item.AppendChild(xml_claim_item);
                    // A non-empty expiry string must match yyyyMMdd exactly or ParseExact throws
                    // FormatException; a valid date is written back unchanged, for example 8
                    // digits in gives the same 8 digits out. An empty value is written as empty
                    // text.
                    if (!string.IsNullOrEmpty(line.UserFields["U_TORDENIA_BBDT"] as String))
                    {
                        xml_claim_item.AppendChild(doc.CreateTextNode(DateTime.ParseExact(line.UserFields["U_TORDENIA_BBDT"] as String, "yyyyMMdd", null).ToString("yyyyMMdd")));
                    }
                    else
                    {
                        xml_claim_item.AppendChild(doc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_BBDT"])));
                    }
                    
                    xml_claim_item = doc.CreateElement("UnitPrice");
                    claim_list_item.AppendChild(xml_claim_item);
                    // UnitPrice is the price before discount, and Discount is the percentage, not
                    // an amount.
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.PriceBeforeDiscount)));

                    xml_claim_item = doc.CreateElement("Discount");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.DiscPct)));

                    xml_claim_item = doc.CreateElement("UnitPriceWithDiscount");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.UnitPriceWithDiscount)));

                    // The line total is recomputed from the merged quantity and rounded to 2
                    // decimals, where midpoints round to even by default; for example a unit price
                    // of 2.5 and a quantity of 8 gives 20.
                    line.LineTotal = Math.Round((line.UnitPriceWithDiscount * line.Quantity), 2);
                    xml_claim_item = doc.CreateElement("LineTotal");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.LineTotal)));

                    xml_claim_item = doc.CreateElement("VATPercent");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.VatPct)));

                    // VAT is taken from the unrounded price times quantity, not from the rounded
                    // LineTotal; for example 2.5 × 8 × 21 / 100 gives 4.2.
                    line.LineVat = Math.Round(line.UnitPriceWithDiscount * line.Quantity * (line.VatPct / 100.0D), 2);
                    xml_claim_item = doc.CreateElement("LineVAT");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(XmlConvert.ToString(line.LineVat)));

                    xml_claim_item = doc.CreateElement("ItemDescription");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(line.ItemDescr));

                    xml_claim_item = doc.CreateElement("DeliveryNoteNumber");
                    claim_list_item.AppendChild(xml_claim_item);
                    // When the line has no base reference, DeliveryNoteNumber is written as an
                    // empty element.
                    if (!string.IsNullOrEmpty(line.BaseRef))
                    {
                        xml_claim_item.AppendChild(doc.CreateTextNode(line.BaseRef.ToString()));
                    }

                    xml_claim_item = doc.CreateElement("DeliveryNoteLineNumber");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(line.BaseLine.ToString()));

                    // The default value is replaced at once by the lookup; a Key of 0 is what the
                    // lookup returns when it finds no row.
                    KeyValuePair<int, int> salesInfo = new KeyValuePair<int, int>();
                    // One database query runs per output line, including each batch split of the
                    // same source line.
                    salesInfo = GetSalesOrderFromDelivery(line.BaseEntry, line.BaseLine, conn); 
                    xml_claim_item = doc.CreateElement("OrderNumber");
                    claim_list_item.AppendChild(xml_claim_item);
                    // With no matching row, both OrderNumber and OrderLineNumber stay empty
                    // elements.
                    if (salesInfo.Key != 0) xml_claim_item.AppendChild(doc.CreateTextNode(salesInfo.Key.ToString()));

                    xml_claim_item = doc.CreateElement("OrderLineNumber");
                    claim_list_item.AppendChild(xml_claim_item);
                    if (salesInfo.Key != 0) xml_claim_item.AppendChild(doc.CreateTextNode(salesInfo.Value.ToString()));

                    xml_claim_item = doc.CreateElement("QualityStatus");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_QYSC"])));

                    xml_claim_item = doc.CreateElement("Reasoncode");
                    claim_list_item.AppendChild(xml_claim_item);
                    xml_claim_item.AppendChild(doc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_RSNC"])));
                }

                //save
                System.IO.MemoryStream mem_strm = new System.IO.MemoryStream(16384);
                // Encoding.UTF8 matches the UTF-8 named in the XML declaration created at the
                // start.
                XmlTextWriter writer = new XmlTextWriter(mem_strm, System.Text.Encoding.UTF8);
                doc.Save(writer);
                // Flushing pushes any buffered output into the memory stream before its bytes are
                // copied out.
                writer.Flush();
                fileBytes = mem_strm.ToArray();

                return true;
            }
            /// <summary>
            /// Looks up the delivery line given by docEntry and lineNum and returns the BaseEntry
            /// and BaseLine from the first row of the query result. If the query yields no rows, it
            /// returns the default pair (0, 0), which Export treats as no order.
            /// </summary>
            private KeyValuePair<int, int> GetSalesOrderFromDelivery(int docEntry, int lineNum, TordeniaDbConnection conn)
            {
                KeyValuePair<int, int> ret = new KeyValuePair<int, int>();

                string query = SboCommands.GetQueryGetSalesOrderLineData(docEntry, lineNum, conn.DbCultureInfo);

                // The using block disposes the recordset after the single read, whether or not a
                // row was found.
                using (ISboRecordset rs = Fensanix.Foundation.Data.Sbo.Utilities.SboRecordsetHelper.RunQuery(s_log, query, conn, null))
                {
                    if (!rs.EoF) ret = new KeyValuePair<int, int>(rs.GetTypedValue<int>("BaseEntry"), rs.GetTypedValue<int>("BaseLine"));
                }
                return ret;
            }
            /// <summary>
            /// This implementation does not read input folders; any call throws.
            /// </summary>
            public string[] GetFiles(string inputPath)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Importing is not supported here; any call throws.
            /// </summary>
            public int ImportSalesInvoice(string filePath, Fensanix.Foundation.Data.Sbo.SboConnection conn)
            {
                throw new NotSupportedException();
            }

            private static class Definitions
            {
                public const string DATE_FORMAT = "yyyyMMdd";
            }
    }
}
