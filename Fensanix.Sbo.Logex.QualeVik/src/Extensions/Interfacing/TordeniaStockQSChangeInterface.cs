/*
 * Turns XML files of stock quality status changes into move documents that change only the quality
 * status of stock. ImportStockQSChange lets the handler set its paths, then passes every
 * QYST_*.xml file in the input folder to the handler's Process with no extra data.
 * ImportStockQSChangeFile handles one file and builds a single move for it. For each
 * stockUpdateLine it reads item, quantity, expiry, batch, old and new status and reason, then
 * finds the matching inventory in the old status. It adds one move line per inventory row, leaving
 * unit and location unchanged. A quantity mismatch throws before the scope completes; otherwise
 * the move is added and its key returned.
 */
using Fensanix.Foundation;
using Fensanix.Foundation.Convertors;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data.ViewObjects;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Transactions;
using System.Xml;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    public class TordeniaStockQSChangeInterface : ITordeniaStockQSChangeInterface
    {
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Expected expiryDate layout: four-digit year, two-digit month, two-digit day, with no
        /// separators.
        /// </summary>
        private static class Defs
        {
            public const string DATE_FORMAT = "yyyyMMdd";
        }

        public void ImportStockQSChange(Data.Extensions.Interfacing.IInterfaceImportHandler importHandler)
        {
            importHandler.SetDefaultPaths();
            // Files are handed over one at a time in the order Directory.GetFiles returns them.
            foreach (string file in Directory.GetFiles(importHandler.InputPath, "QYST_*.xml"))
            {
                importHandler.Process(file, null);
            }
        }

        /// <summary>
        /// The whole file is loaded into memory; the result is the key of the added move, or null
        /// when AddBO's result does not convert to an int.
        /// </summary>
        public int? ImportStockQSChangeFile(Data.Extensions.Interfacing.IInterfaceImportHandler importHandler, string filePath, object data, TordeniaDbConnection dbConn)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(filePath);

            int? moveDocEntry = null;

            using (TransactionScope scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                TordeniaMoveProvider moveProvider = new TordeniaMoveProvider(dbConn);
                // A single move collects the lines from every stockUpdate element in the file, so
                // the file is added as one document or not at all.
                using (TordeniaMove move = moveProvider.GetNewBO())
                {
                    // create a new document with its default values
                    foreach (XmlNode stockUpdate in xmlDoc.GetElementsByTagName("stockUpdate"))
                    {
                        XmlNode stockUpdateHeader = stockUpdate.SelectSingleNode("stockUpdateHeader");

                        foreach (XmlNode stockUpdateLine in stockUpdate.SelectNodes("stockUpdateLineList/stockUpdateLine"))
                        {
                            string itemCode = null;
                            double qtyInVolume = 0;
                            DateTime? expiryDate = null;
                            string batchNumber = null;
                            string oldStatus = null;
                            string newStatus = null;
                            string reasonCode = null;
                            string reasonDescr = null;

                            // Unrecognised child elements are ignored, and missing ones leave
                            // their defaults of null or zero.
                            foreach (XmlNode node in stockUpdateLine.ChildNodes)
                            {
                                string nodeValue = node.InnerText;
                                string nodeName = node.Name;

                                switch (nodeName)
                                {
                                    case "sku":
                                        itemCode = nodeValue;
                                        break;
                                    case "quantity":
                                        // XmlConvert parses the invariant XML number format, so
                                        // the quantity must use a dot as its decimal separator.
                                        qtyInVolume = XmlConvert.ToDouble(nodeValue);
                                        break;
                                    case "expiryDate":
                                        // An empty expiry becomes null and is passed to the
                                        // inventory query as such.
                                        expiryDate = string.IsNullOrEmpty(nodeValue) ? (DateTime?)null : XmlConvert.ToDateTime(nodeValue, Defs.DATE_FORMAT);
                                        break;
                                    case "batch":
                                        batchNumber = nodeValue;
                                        break;
                                    case "oldStatus":
                                        oldStatus = nodeValue;
                                        break;
                                    case "newStatus":
                                        newStatus = nodeValue;
                                        break;
                                    case "reason":
                                        // The reason element carries nested reasonCode and
                                        // reasonFreeText children.
                                        foreach (XmlNode reasonNode in node.ChildNodes)
                                        {
                                            string rNodeValue = reasonNode.InnerText;
                                            nodeName = reasonNode.Name;

                                            switch (nodeName)
                                            {
                                                case "reasonCode":
                                                    reasonCode = rNodeValue;
                                                    break;
                                                case "reasonFreeText":
                                                    reasonDescr = rNodeValue;
                                                    break;
                                            }
                                        }
                                        break;
                                }
                            }

                            double availableQty = 0;

                            TordeniaInventoryProvider inventoryProvider = new TordeniaInventoryProvider(dbConn);
                            // The inventory is narrowed to this item, batch, expiry and old
                            // status; each returned row becomes its own move line.
                            using (TordeniaInventoryView rs = inventoryProvider.GetInventoryForFEFO(null, null, new Collection<string> { itemCode }, new Collection<string> { batchNumber }, expiryDate, null, new[] { oldStatus }, null, false))
                            {
                                while (!rs.EoF)
                                {
                                    TordeniaMoveLine moveLine = moveProvider.GetNewAddedLine(move, false);

                                    moveLine.ItemCode = itemCode;
                                    moveLine.ItemTransactionalInfoKey = rs.ItemTransactionalKey;
                                    moveLine.Quantity = rs.Quantity;
                                    // Each row's quantity is moved in the row's own unit, so the
                                    // factor is fixed at 1.
                                    moveLine.QuantityPerUom = 1;
                                    moveLine.Uom = rs.Uom;

                                    moveLine.SourceQualityStatusCode = oldStatus;
                                    moveLine.SourceLogisticUnitIdentKey = rs.LUID;
                                    moveLine.SourceStorageLocationCode = rs.StorLocCode;

                                    moveLine.DestinationQualityStatusCode = newStatus;
                                    // Source and destination logistic unit and location are
                                    // identical, so the move changes only the quality status.
                                    moveLine.DestinationLogisticUnitIdentKey = rs.LUID;
                                    moveLine.DestinationStorageLocationCode = rs.StorLocCode;

                                    // Empty reason values are stored as null, not as empty
                                    // strings.
                                    moveLine.ReasonCode = string.IsNullOrEmpty(reasonCode) ? null : reasonCode;
                                    moveLine.ReasonFreeText = string.IsNullOrEmpty(reasonDescr) ? null : reasonDescr;

                                    // The running total of moved quantity is compared below with
                                    // the requested quantity.
                                    availableQty = SboQuantity.Add(availableQty, moveLine.Quantity);

                                    rs.MoveNext();
                                }
                            }

                            // The request must cover exactly all matching inventory; e.g. rows of
                            // 4 and 6 total 10, so a requested 8 throws, because rows are never
                            // split.
                            if (SboQuantity.Compare(qtyInVolume, availableQty) != 0)
                            {
                                throw new FensanixException(string.Format("Item '{0}' batch '{1}' quality status change from '{2}' to '{3}' not allowed because requested quantity {4} does not match inventory quantity {5}.",
                                    itemCode, batchNumber, oldStatus, newStatus, qtyInVolume, availableQty));
                            }

                        }
                    } // foreach (XmlNode stockUpdate in xmlDoc.GetElementsByTagName("stockUpdate"))

                    // The move is added only after every line has passed the quantity check.
                    moveDocEntry = SystemInt32Convertor.ObjectToIntOrNull(moveProvider.AddBO(move, true));
                } // using (TordeniaMove move = moveProvider.GetNewBO())
                // Complete is reached only when every stock line matched, so any exception above
                // discards the whole move.
                scope.Complete();
            }

            return moveDocEntry;
        }
    }
}
