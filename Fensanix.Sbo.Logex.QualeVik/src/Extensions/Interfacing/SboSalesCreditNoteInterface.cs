/*
 * Builds an XML credit-note confirmation from a sales credit note's data and returns it as UTF-8
 * bytes with a generated file name. Export writes a header with identifiers, dates, bill-to and
 * ship-to parties and totals, then one line element per document line in the sorted order of an
 * item-code/line-number key. For each line it runs two database lookups in a chain: the first
 * takes the line's BaseEntry and BaseLine and returns that record's own base reference, and the
 * second takes that result and returns its base in turn. Import and file listing are not
 * implemented.
 */
namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;

    using Fensanix.Foundation.Collections;
    using Fensanix.Foundation.Data.Sbo;
    using Fensanix.Foundation.Data.Sbo.BusinessObjects;
    using Fensanix.Foundation.Data.Sbo.Utilities;
    using Fensanix.Foundation.Diagnostics;
    using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
    using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;

    /// <summary>
    /// Export-only implementation of the credit note interface; it holds no instance state, so each
    /// Export call depends only on its arguments and the database.
    /// </summary>
    public class SboSalesCreditNoteInterface : ISboSalesCreditNoteInterface
    {
        /// <summary>
        /// One logger shared by all instances, named after the declaring type found through
        /// reflection at type initialisation.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constants shared by the header dates, the expiry date and the quality status fallback.
        /// </summary>
        private static class Definitions
        {
            public const string DATE_FORMAT = "yyyyMMdd";

            /// <summary>
            /// Written as the line quality status whenever the batch user field holds a
            /// pipe-separated list or the line moves no inventory.
            /// </summary>
            public const string DEFAULT_QUALITY_STATUS_FOR_NO_INVTRY_MV_CN = "RETURNED";
        }

        /// <summary>
        /// Returns true on every path that completes; any failure is logged and rethrown, so false
        /// is never returned. The out values are set to null first and fileBytes is filled only
        /// after the whole document is built and serialised. The connection is used only for the
        /// per-line reference lookups.
        /// </summary>
        public bool Export(SboSalesCreditNoteData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
        {
            fileBytes = null;
            fileName = null;
            try
            {
                // Hundredths-of-a-second resolution in the timestamp keeps names for the same
                // document number apart unless two exports fall within the same hundredth of a
                // second.
                fileName = string.Format("INV_{0}_{1:yyyyMMddHHmmssff}.XML", data.DocNum, DateTime.Now);

                XmlDocument xdoc = new XmlDocument();
                // The declaration states UTF-8 to match the encoding given to the writer when the
                // document is saved below.
                XmlDeclaration declaration = xdoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xdoc.AppendChild(declaration);

                XmlElement interfaceElement = xdoc.CreateElement("InvoiceConfirmation");
                xdoc.AppendChild(interfaceElement);

                XmlElement headerElement = xdoc.CreateElement("InvoiceHeader");
                interfaceElement.AppendChild(headerElement);
                XmlElement unitElement = xdoc.CreateElement("InvoiceType");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode("CN"));
                unitElement = xdoc.CreateElement("InvoiceNumber");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.DocNum.ToString()));
                unitElement = xdoc.CreateElement("localPrincipalID");
                headerElement.AppendChild(unitElement);
                // Convert.ToString turns a null field value into an empty string, so the element
                // is still written with empty text.
                unitElement.AppendChild(xdoc.CreateTextNode(Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"])));
                unitElement = xdoc.CreateElement("clientVAT");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.FederalTaxID));
                unitElement = xdoc.CreateElement("InvoiceDate");
                headerElement.AppendChild(unitElement);
                // Header dates use the shared compact year-month-day format, so a date written
                // this way is always eight digits.
                unitElement.AppendChild(xdoc.CreateTextNode(data.DocDate.ToString(Definitions.DATE_FORMAT)));
                unitElement = xdoc.CreateElement("InvoiceDueDate");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.DocDueDate.ToString(Definitions.DATE_FORMAT)));
                unitElement = xdoc.CreateElement("InvoiceReference");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.NumAtCard));
                unitElement = xdoc.CreateElement("InvoiceCurrency");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.DocCur));
                unitElement = xdoc.CreateElement("PaymentTerms");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.PaymentGroup));

                XmlElement billToElement = xdoc.CreateElement("BillTo");
                headerElement.AppendChild(billToElement);
                unitElement = xdoc.CreateElement("BillToCustomerNumber");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.CardCode));
                unitElement = xdoc.CreateElement("organisationName");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.CardName));
                unitElement = xdoc.CreateElement("contactName");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.ContactName));
                unitElement = xdoc.CreateElement("street");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.Street));
                unitElement = xdoc.CreateElement("city");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.City));
                unitElement = xdoc.CreateElement("postcode");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.PostalCode));
                unitElement = xdoc.CreateElement("countryCode");
                billToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.BillTo.CountryCode));

                XmlElement shipToElement = xdoc.CreateElement("ShipTo");
                headerElement.AppendChild(shipToElement);
                unitElement = xdoc.CreateElement("ShipToCustomerNumber");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.CardCode));
                unitElement = xdoc.CreateElement("organisationName");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.CardName));
                unitElement = xdoc.CreateElement("contactName");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.ContactName));
                unitElement = xdoc.CreateElement("street");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.Street));
                unitElement = xdoc.CreateElement("city");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.City));
                unitElement = xdoc.CreateElement("postcode");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.PostalCode));
                unitElement = xdoc.CreateElement("countryCode");
                shipToElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.ShipTo.CountryCode));

                unitElement = xdoc.CreateElement("TotalNetto");
                headerElement.AppendChild(unitElement);
                // Net is gross less VAT; the document total has the header discount taken off
                // already. For example, a total of 121 with VAT 21 and discount 5 gives 100.
                unitElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString((data.DocTotal - data.VatSum))));
                unitElement = xdoc.CreateElement("TotalDiscount");
                headerElement.AppendChild(unitElement);
                // The discount is reported separately and is not added back into the bruto or
                // netto totals.
                unitElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(data.DiscSum)));
                unitElement = xdoc.CreateElement("TotalVAT");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(data.VatSum)));
                unitElement = xdoc.CreateElement("TotalBruto");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(data.DocTotal)));
                unitElement = xdoc.CreateElement("InvoiceComments");
                headerElement.AppendChild(unitElement);
                unitElement.AppendChild(xdoc.CreateTextNode(data.Comments));

                XmlElement linesElement = xdoc.CreateElement("InvoiceLineList");
                interfaceElement.AppendChild(linesElement);

                // Lines are re-keyed as "ItemCode/LineNr" so the output order comes from this
                // collection's key order rather than from the order in data.Lines.
                var lines = new TordeniaSortedDictionary<string, SboSalesCreditNoteLineData>();
                foreach (var line in data.Lines)
                {
                    var dataCopy = line.DeepCopy();
                    lines.Add($"{line.ItemCode}/{line.LineNr}", dataCopy);
                }

                foreach (var line in lines.Values)
                {
                    XmlElement lineElement = xdoc.CreateElement("InvoiceLine");
                    linesElement.AppendChild(lineElement);
                    XmlElement lineSubElement = xdoc.CreateElement("LineNumber");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(line.LineNr.ToString()));
                    lineSubElement = xdoc.CreateElement("Sku");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(line.ItemCode));
                    lineSubElement = xdoc.CreateElement("Uom");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(line.Uom));
                    lineSubElement = xdoc.CreateElement("Quantity");
                    lineElement.AppendChild(lineSubElement);
                    // Quantity, prices and totals all use XmlConvert, which is culture-invariant.
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.Quantity)));
                    // True when the batch field contains no '|', which includes an empty or null
                    // field, because splitting a string with no separator yields exactly one part;
                    // for example "B123" gives true and "B1|B2" gives false.
                    var batchManaged = Convert.ToString(line.UserFields["U_TORDENIA_BATC"]).Split('|').Length == 1;
                    // Lines without inventory movement get no Batch or ExpiryDate elements at all,
                    // while inventory lines always get both elements, empty if the line is not
                    // batch-managed.
                    if (!line.NoInvtryMv)
                    {
                        lineSubElement = xdoc.CreateElement("Batch");
                        lineElement.AppendChild(lineSubElement);
                        if (batchManaged)
                        {
                            lineSubElement.AppendChild(xdoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_BATC"])));
                        }

                        lineSubElement = xdoc.CreateElement("ExpiryDate");
                        lineElement.AppendChild(lineSubElement);
                        // The expiry field is parsed with the exact eight-digit pattern and
                        // written back in the same format, so a value that does not match throws
                        // FormatException, which reaches the catch block and aborts the whole
                        // export.
                        if (batchManaged && !string.IsNullOrEmpty(line.UserFields["U_TORDENIA_BBDT"] as string))
                        {
                            lineSubElement.AppendChild(xdoc.CreateTextNode(DateTime.ParseExact(line.UserFields["U_TORDENIA_BBDT"] as string, "yyyyMMdd", null).ToString(Definitions.DATE_FORMAT)));
                        }
                        else if (batchManaged)
                        {
                            // Reached when the field is not a non-empty string, for example empty
                            // or of another type; Convert.ToString then writes its default text
                            // form, which is empty for null.
                            lineSubElement.AppendChild(xdoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_BBDT"])));
                        }
                    }

                    lineSubElement = xdoc.CreateElement("UnitPrice");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.PriceBeforeDiscount)));
                    lineSubElement = xdoc.CreateElement("Discount");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.DiscPct)));
                    lineSubElement = xdoc.CreateElement("UnitPriceWithDiscount");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.UnitPriceWithDiscount)));
                    lineSubElement = xdoc.CreateElement("LineTotal");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.LineTotal)));
                    lineSubElement = xdoc.CreateElement("VATPercent");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.VatPct)));
                    lineSubElement = xdoc.CreateElement("LineVAT");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(XmlConvert.ToString(line.LineVat)));
                    lineSubElement = xdoc.CreateElement("ItemDescription");
                    lineElement.AppendChild(lineSubElement);
                    lineSubElement.AppendChild(xdoc.CreateTextNode(line.ItemDescr));

                    // Returns a (0, 0) pair when the lookup finds no row, and the zero key is what
                    // the checks below treat as no reference.
                    KeyValuePair<int, int> deliveryRef = this.GetSalesDeliveryFromInvoice(line.BaseEntry, line.BaseLine, conn);
                    lineSubElement = xdoc.CreateElement("DeliveryNoteNumber");
                    lineElement.AppendChild(lineSubElement);
                    // The element is always written so every line has the same child elements;
                    // only its text is left out when no reference was found.
                    if (deliveryRef.Key != 0)
                    {
                        lineSubElement.AppendChild(xdoc.CreateTextNode(deliveryRef.Key.ToString()));
                    }

                    lineSubElement = xdoc.CreateElement("DeliveryNoteLineNumber");
                    lineElement.AppendChild(lineSubElement);
                    if (deliveryRef.Key != 0)
                    {
                        lineSubElement.AppendChild(xdoc.CreateTextNode(deliveryRef.Value.ToString()));
                    }

                    KeyValuePair<int, int> orderRef = this.GetSalesOrderFromDelivery(deliveryRef.Key, deliveryRef.Value, conn);
                    lineSubElement = xdoc.CreateElement("OrderNumber");
                    lineElement.AppendChild(lineSubElement);
                    if (orderRef.Key != 0)
                    {
                        lineSubElement.AppendChild(xdoc.CreateTextNode(orderRef.Key.ToString()));
                    }

                    lineSubElement = xdoc.CreateElement("OrderLineNumber");
                    lineElement.AppendChild(lineSubElement);
                    if (orderRef.Key != 0)
                    {
                        lineSubElement.AppendChild(xdoc.CreateTextNode(orderRef.Value.ToString()));
                    }

                    lineSubElement = xdoc.CreateElement("QualityStatus");
                    lineElement.AppendChild(lineSubElement);
                    // Falls back to the constant for any line that either lists several batches or
                    // moves no inventory; only a single-batch line with inventory movement uses
                    // the line's own quality status field.
                    if (!batchManaged || line.NoInvtryMv)
                    {
                        lineSubElement.AppendChild(xdoc.CreateTextNode(Definitions.DEFAULT_QUALITY_STATUS_FOR_NO_INVTRY_MV_CN));
                    }
                    else
                    {
                        lineSubElement.AppendChild(xdoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_QYSC"])));
                    }

                    lineSubElement = xdoc.CreateElement("Reasoncode");
                    lineElement.AppendChild(lineSubElement);
                    // The reason code is copied from the line user field on every line, regardless
                    // of batch or inventory status.
                    lineSubElement.AppendChild(xdoc.CreateTextNode(Convert.ToString(line.UserFields["U_TORDENIA_RSNC"])));
                }

                // The writer buffers output, so Flush must come before ToArray or the byte array
                // can be missing its tail; ToArray copies the stream's full contents regardless of
                // its current position.
                var ms = new MemoryStream(16384);
                var writer = new XmlTextWriter(ms, Encoding.UTF8);
                xdoc.Save(writer);
                writer.Flush();
                fileBytes = ms.ToArray();
            }
            catch (Exception ex)
            {
                s_log.Error("", ex);
                // The exception is logged with an empty message and then thrown again, so callers
                // see the failure rather than a false return.
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Returns the BaseEntry and BaseLine columns of the first row the order-line query yields
        /// for the given entry and line, or a default (0, 0) pair when the recordset is empty; the
        /// recordset is disposed before returning.
        /// </summary>
        private KeyValuePair<int, int> GetSalesOrderFromDelivery(int docEntry, int lineNum, TordeniaDbConnection conn)
        {
            KeyValuePair<int, int> salesOrderData = new KeyValuePair<int, int>();
            // The connection's database culture is passed to the command builder along with the
            // two keys.
            var query = SboCommands.GetQueryGetSalesOrderLineData(docEntry, lineNum, conn.DbCultureInfo);
            using (var oRecSet = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                if (!oRecSet.EoF)
                {
                    salesOrderData = new KeyValuePair<int, int>(oRecSet.GetTypedValue<int>("BaseEntry"), oRecSet.GetTypedValue<int>("BaseLine"));
                }
            }

            return salesOrderData;
        }

        /// <summary>
        /// Same shape as the order lookup but with the delivery-line query; Export calls it first
        /// and feeds its result into GetSalesOrderFromDelivery.
        /// </summary>
        private KeyValuePair<int, int> GetSalesDeliveryFromInvoice(int docEntry, int lineNum, TordeniaDbConnection conn)
        {
            KeyValuePair<int, int> deliveryOrderData = new KeyValuePair<int, int>();
            var query = SboCommands.GetQueryGetSalesDeliveryLineData(docEntry, lineNum, conn.DbCultureInfo);
            using (var oRecSet = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                if (!oRecSet.EoF)
                {
                    deliveryOrderData = new KeyValuePair<int, int>(oRecSet.GetTypedValue<int>("BaseEntry"), oRecSet.GetTypedValue<int>("BaseLine"));
                }
            }

            return deliveryOrderData;
        }

        #region Not Supported

        /// <summary>
        /// Listing input files is not supported for credit notes; calling this always throws
        /// NotSupportedException.
        /// </summary>
        public string[] GetFiles(string inputPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Importing a credit note is not supported either and always throws, so this class only
        /// produces outgoing files through Export.
        /// </summary>
        public int ImportSalesCreditNote(string filePath, SboConnection conn)
        {
            throw new NotSupportedException();
        }

        #endregion Not Supported
    }
}
