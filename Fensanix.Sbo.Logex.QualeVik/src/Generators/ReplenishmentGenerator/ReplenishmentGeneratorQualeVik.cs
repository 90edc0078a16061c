/*
 * Creates replenishment move orders that bring stock to storage locations, taking source stock
 * batch by batch in FEFO order. CreateReplenishOrders first closes void replenishment orders in
 * its own transaction, and all open ones for the given locations too if the MOV_RGCO parameter is
 * set. It then walks every location the replenish query returns and calls MakeReplenishOrder for
 * each, one transaction per location. MakeReplenishOrder either extends the location's unpicked
 * open order or builds a new one. A dictionary of quantities already claimed per stock key is
 * passed from each location to the next, so later locations don't plan the same stock twice.
 */
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Providers.Filtering;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Generators.ReplenishmentGenerators;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data.ViewObjects;
using Fensanix.Sbo.Logex.QualeVik.Providers;
using Fensanix.Sbo.Logex.QualeVik.ViewObjects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Transactions;
using Fensanix.Foundation.Collections;

namespace Fensanix.Sbo.Logex.QualeVik.Generators.ReplenishmentGenerator
{
    /// <summary>
    /// Holds no state beyond the inherited Connection and the logger; each call builds the
    /// providers it needs on that connection.
    /// </summary>
    public class ReplenishmentGeneratorQualeVik : SboProvider, IReplenishmentGenerator
    {
        /// <summary>
        /// Shared by all instances; records skipped or failed locations and stock shortages.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Leaves Connection as the base class sets it; every method here works through Connection.
        /// </summary>
        public ReplenishmentGeneratorQualeVik() { }

        public ReplenishmentGeneratorQualeVik(SboConnection conn)
        { 
            Connection = conn;
        }

        /// <summary>
        /// The second code is ExtCode joined by a dot to "MOV_RGCO", the parameter that
        /// CreateReplenishOrders reads by its short name.
        /// </summary>
        public static class IDs
        {
            public const string ExtCode = "MOV_RPGE";
            public const string ExtParamCloseOpenFirst = "MOV_RPGE.MOV_RGCO";
        }

        /// <summary>
        /// When parameters lacks MOV_RGCO, open orders are not closed first. locationCodes only
        /// scopes that closing step; the locations that get replenished come from the replenish
        /// query, not from this list.
        /// </summary>
        public void CreateReplenishOrders(TordeniaDictionary<string, TordeniaParameterValue> parameters, List<string> locationCodes)
        {
            // Defaults to false when the parameter is missing.
            var replenishOpenMoveOrders = TordeniaParameterValueProvider.GetParameterValue(parameters, "MOV_RGCO", false);
            string orderBy = "FEFO";

            // Stays null, so MakeReplenishOrder treats no logistic unit as locked.
            Collection<int> listOfLockedLUID = null;
			// Replaced after each successful location by the copy MakeReplenishOrder returns; a
			// failed location leaves the totals from the previous one.
			var listOfUsedStock = new TordeniaDictionary<string, double>();

            TordeniaMoveOrderProvider tordeniaMoveOrderProvider = new TordeniaMoveOrderProvider(Connection);

            // The closing is committed on its own before any order is built, so a failure while
            // building orders later does not undo it.
            using (TransactionScope scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                // Enlisting ties the connection's commands to this scope, so Complete commits them
                // together.
                Connection.EnlistTransaction(Transaction.Current);
                if (replenishOpenMoveOrders)
                {
                    tordeniaMoveOrderProvider.CloseAllOpenReplenismentOrders(locationCodes);
                }
                tordeniaMoveOrderProvider.CloseVoidReplenismentOrders();
                scope.Complete();
            }

            TordeniaQualityStatusProvider tordeniaQualityStatusProvider = new TordeniaQualityStatusProvider(Connection);
            // Only stock in the RELEASED quality status is offered for replenishment.
            Collection<string> allCollectableQSCodes = new Collection<string> { "RELEASED" };
            if (allCollectableQSCodes == null || allCollectableQSCodes.Count == 0)
            {
                s_log.WarnFormat("There are no quality statuses that are allowed for replenishment. So no replenishment is done.");
                return;
            }

            //Getting the locations' code for the given warehouse to replenish.
            string locationsToReplenishQuery = SboCommands.GetQueryGetLocationsToReplenish();
            // The recordset is disposed once every location has been handled.
            using (var locationsToReplenish = SboRecordsetHelper.RunQuery<TordeniaBravetorLocationsToReplenishView>(s_log, locationsToReplenishQuery, Connection))
            {
                while (!locationsToReplenish.EoF)
                {
                    // The continue below still runs the finally block, so the cursor advances on
                    // skipped, failed and handled rows alike; without MoveNext there the loop
                    // would repeat the same row forever.
                    try
                    {
                        double quantityToReplenish = locationsToReplenish.QtyToReplenish;
                        if (quantityToReplenish <= 0)
                        {
                            continue;
                        }
                        // The last argument is the shortfall to the location's minimum, counting
                        // stock already on the location and on open replenish orders; e.g. minimum
                        // 30, 10 on the location and 5 on order gives 15. Filling stops when
                        // either this or quantityToReplenish reaches zero.
                        listOfUsedStock = MakeReplenishOrder(quantityToReplenish, locationsToReplenish.ItemCode,
                                                             locationsToReplenish.StorLocCode, locationsToReplenish.ReplenishQty,
                                                             allCollectableQSCodes, listOfLockedLUID, listOfUsedStock,
                                                             orderBy, locationsToReplenish.MaxNumberOfItems,
                                                             locationsToReplenish.ItemTransactionalInfoKey, (locationsToReplenish.MinNumberOfItems - (locationsToReplenish.QtyOnStorLoc + locationsToReplenish.QtyOnRepOrder)));
                    }
                    catch (Exception ex)
                    {
                        // One location's failure is logged and the loop goes on; the failed call
                        // never completes its scope, so its order changes roll back.
                        s_log.Error(string.Format("Could not create replenish move-order for {0} on {1}", locationsToReplenish.ItemCode, locationsToReplenish.StorLocCode), ex);
                    }
                    finally
                    {
                        locationsToReplenish.MoveNext();
                    }
                }
            }
        }

        /// <summary>
        /// Adds or adjusts lines on one move order until either quantity or qtyToReachMinimum is
        /// used up, and returns the updated used-stock totals for the next location (a copy, so a
        /// failing order leaves the caller's totals as they were).
        /// </summary>
        private TordeniaDictionary<string, double> MakeReplenishOrder(double quantity, 
                                                                 string itemCode, string destinationLocation, double replenishQuantity, Collection<string> qualityStatusCodes, 
                                                                 Collection<int> listOfLockedLUID, TordeniaDictionary<string, double> listOfUsedStock, string orderBy, 
                                                                 double maxQuantity, int? itriKey, double qtyToReachMinimum)
        {
            listOfUsedStock = new TordeniaDictionary<string, double>(listOfUsedStock);
            // Complete is reached only if no exception escapes, so any failure rolls back the
            // order's add or update for this location.
            using (TransactionScope scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                Connection.EnlistTransaction(Transaction.Current);

                TordeniaInventoryProvider TordeniaInventoryProvider = new TordeniaInventoryProvider(Connection);
                TordeniaInventoryProviderQualeVik inventoryProviderMov = new TordeniaInventoryProviderQualeVik(Connection);
                TordeniaMoveOrderProvider tordeniaMoveOrderProvider = new TordeniaMoveOrderProvider(Connection);
                TordeniaOseWarehouseProvider tordeniaOseWarehouseProvider = new TordeniaOseWarehouseProvider(Connection);
                TordeniaPriorityProvider tordeniaPriorityProvider = new TordeniaPriorityProvider(Connection);

                TordeniaMoveOrder replenishOrder = null;

                if (replenishQuantity < 1)
                {
                    replenishQuantity = 1;
                }

                try
                {
                    // Check if there is already an open replenish order for item with code itemCode for the location destinationLocation.
                    using (ISboRecordset notPickedReplenishOrders = GetNotPickedReplenishOrders(itemCode, destinationLocation))
                    {
                        // If several unpicked orders with status N are returned, the last one read
                        // is used.
                        int? openReplenishOrderDocEntry = null;
                        while (!notPickedReplenishOrders.EoF)
                        {
                            if (string.Equals(notPickedReplenishOrders.GetTypedValue<string>("MoveOrderStatus"), "N")) // if replenish line not yet picked.
                            {
                                openReplenishOrderDocEntry = notPickedReplenishOrders.GetTypedValue<int?>("DocEntry");
                            }
                            notPickedReplenishOrders.MoveNext();
                        }

                        double quantityLeftToTransfer = quantity;
                        // Source and destination warehouse are both the warehouse that contains
                        // the destination location, and inventory is searched only there.
                        string wmsWarehouse = tordeniaOseWarehouseProvider.GetWarehouseOfElement(destinationLocation);


                        bool updatingExistingOrder = false;
                        if (openReplenishOrderDocEntry != null)
                        {
                            // Reusing the open order makes new stock join its lines instead of
                            // creating a second order for the same item and location.
                            replenishOrder = tordeniaMoveOrderProvider.GetBO(openReplenishOrderDocEntry.Value);
                            updatingExistingOrder = true;
                        }
                        else
                        {
                            // A new order is due now, status N, uses the default priority and
                            // moves stock within one warehouse.
                            replenishOrder = tordeniaMoveOrderProvider.GetNewBO();
                            replenishOrder.DueDate = DateTime.Now;
                            replenishOrder.MoveOrderStatus = TordeniaMoveOrderStatus.N;
                            replenishOrder.MoveOrderType = TordeniaMoveOrderType.MoveOrderStorageLocationReplenish;
                            replenishOrder.Priority = tordeniaPriorityProvider.GetDefaultPriority().Sequence;
                            replenishOrder.ToTordeniaWhsCode = wmsWarehouse;
                            replenishOrder.FromTordeniaWhsCode = wmsWarehouse;
                        }

                        // Rows are read in the order the FEFO query returns them, so the
                        // earliest-expiring batch is tried first.
                        using (TordeniaInventoryView inventoryRecords = inventoryProviderMov.GetInventoryForFEFOForReplenishment(destinationLocation, wmsWarehouse, itemCode, qualityStatusCodes, orderBy, itriKey))
                        {
                            // Stays null until a row gives free stock, so the first usable row
                            // fixes the batch for the whole order.
                            string previousBatchNumber = null;
                            while (!inventoryRecords.EoF)
                            {
                                // Only rows of the first batch that gives stock are used; once the
                                // batch number changes, the remaining rows are skipped without being
                                // counted, so one order never mixes batches.
                                if (previousBatchNumber == inventoryRecords.BatchNumber || previousBatchNumber == null)
                                {
                                    //Continue with FEFO, the nex batch number is retrived only when the quantity for the previous batch number is exceeded.
                                    if (inventoryRecords.LUID == null || listOfLockedLUID == null || !listOfLockedLUID.Contains(inventoryRecords.LUID.Value))
                                    {
                                        // The key names one stock pile: item, quality status,
                                        // transactional key or NO_ITRI, LUID or NO_LUID, and
                                        // source location, joined by "|". A key claimed by an
                                        // earlier location's order lowers what is free here.
                                        string key = string.Format("{0}|{1}|{2}|{3}|{4}" 
                                                                   , inventoryRecords.ItemCode
                                                                   , inventoryRecords.QualityStatusCode
                                                                   , (inventoryRecords.ItemTransactionalKey == null) ? "NO_ITRI" : inventoryRecords.ItemTransactionalKey.Value.ToString() 
                                                                   , (inventoryRecords.LUID == null) ? "NO_LUID" : inventoryRecords.LUID.Value.ToString()
                                                                   , inventoryRecords.StorLocCode);
                                        
                                        double availableQuantityOnLUID = inventoryRecords.Quantity;
                                        if (!listOfUsedStock.ContainsKey(key))
                                        {
                                            listOfUsedStock.Add(key, 0.0);
                                        }
                                        // Free quantity is the view's quantity minus what is
                                        // already claimed; e.g. 40 on the LUID with 25 claimed
                                        // leaves 15.
                                        availableQuantityOnLUID -= listOfUsedStock[key];


                                        // Rows with nothing free neither add a line nor fix the
                                        // batch.
                                        if (availableQuantityOnLUID > 0)
                                        {
                                            previousBatchNumber = inventoryRecords.BatchNumber;
                                            // A matching line exists when an existing order is
                                            // being updated, or when the same pile was already
                                            // planned on this order.
                                            TordeniaMoveOrderLine line = GetMoveOrderLine(replenishOrder
                                                                                    , inventoryRecords.ItemTransactionalKey
                                                                                    , inventoryRecords.LUID
                                                                                    , inventoryRecords.QualityStatusCode
                                                                                    , inventoryRecords.StorLocCode
                                                                                    , itemCode);

                                            if (line == null)
                                            {
                                                line = tordeniaMoveOrderProvider.GetNewAddedLine(replenishOrder);
                                                line.ItemTransactionalInfoKey = inventoryRecords.ItemTransactionalKey;
                                                line.DestinationStorageLocationCode = destinationLocation;
                                                line.ItemCode = inventoryRecords.ItemCode;
                                                line.ItemDescription = inventoryRecords.ItemName;
                                                line.QualityStatusCode = inventoryRecords.QualityStatusCode;
                                                // E.g. 12 still needed and 15 free gives a line of
                                                // 12; with 20 needed it gives 15.
                                                line.Quantity = Math.Min(quantityLeftToTransfer, availableQuantityOnLUID);
                                                line.SourceLogisticUnitIdentKey = inventoryRecords.LUID;
                                                line.SourceStorageLocationCode = inventoryRecords.StorLocCode;
                                                line.Uom = inventoryRecords.Uom;
                                                line.QuantityPerUom = 1.0;
					                            //batch is now handled in trigger.
                                                if (inventoryRecords.LUID != null && TordeniaInventoryProvider.IsFullMonoPallet(inventoryRecords.LUID.Value, line.ItemCode, line.Quantity))
                                                {
                                                    //Only full mono pallets are moved to other pallets.
                                                    line.DestinationLogisticUnitIdentKey = inventoryRecords.LUID;
                                                }
                                                // Both remaining needs drop by the line's quantity,
                                                // and the pile's claimed total rises by it.
                                                quantityLeftToTransfer -= line.Quantity;
                                                qtyToReachMinimum -= line.Quantity;
                                                listOfUsedStock[key] += line.Quantity;
                                            }
                                            else
                                            {
                                                // An existing line that asks more than is now free
                                                // is cut back to the free quantity, and the excess
                                                // is returned to the need, e.g. line 10, free 6 gives
                                                // delta 4. The line's whole quantity counts as used.
                                                if (line.Quantity >= availableQuantityOnLUID)
                                                {
                                                    double delta = line.Quantity - availableQuantityOnLUID;
                                                    if (delta != 0)
                                                    {
													    tordeniaMoveOrderProvider.ChangeQuantity(availableQuantityOnLUID, line);
                                                        quantityLeftToTransfer += delta;
                                                        qtyToReachMinimum += delta;
                                                    }
                                                    listOfUsedStock[key] += line.Quantity;
                                                }
                                                else
                                                {
                                                    double oldQuantity = line.Quantity;
                                                    tordeniaMoveOrderProvider.ChangeQuantity(Math.Min(availableQuantityOnLUID, quantityLeftToTransfer + oldQuantity), line);
                                                    quantityLeftToTransfer -= (line.Quantity - oldQuantity);
                                                    qtyToReachMinimum -= (line.Quantity - oldQuantity);
                                                    // The whole new line quantity, not only the
                                                    // increase, is added to the pile's claimed total.
                                                    listOfUsedStock[key] += line.Quantity;
                                                }
											    //batch is now handled in trigger.

                                                if (inventoryRecords.LUID != null && TordeniaInventoryProvider.IsFullMonoPallet(inventoryRecords.LUID.Value, line.ItemCode, line.Quantity))
                                                {
                                                    //Only full mono pallets are moved to other pallets.
                                                    line.DestinationLogisticUnitIdentKey = inventoryRecords.LUID;
                                                }
                                                else
                                                {
                                                    // Clears a destination unit set by an earlier
                                                    // planning of this line once the line no longer
                                                    // takes the full pallet.
                                                    line.DestinationLogisticUnitIdentKey = null;
                                                }
                                            }

                                        }
                                    }
                                    // These checks run for every row of the chosen batch,
                                    // including rows skipped as locked or with nothing free.
                                    if (quantityLeftToTransfer <= 0)
                                    {
                                        break;
                                    }

                                    // If the minimum is already reached before the loop, the first
                                    // usable row still yields one line before this check stops the
                                    // loop.
                                    if (qtyToReachMinimum <= 0)
                                    {
                                        break;
                                    }
                                }
                                inventoryRecords.MoveNext();
                            }
                        }

                        // An order that ends up with no lines is neither added nor updated.
                        if (replenishOrder.Lines.Count > 0)
                        {
                            if (updatingExistingOrder)
                            {
                                tordeniaMoveOrderProvider.UpdateBO(replenishOrder, false, false);

                            }
                            else
                            {
                                tordeniaMoveOrderProvider.AddBO(replenishOrder);
                            }
                        }
                        // A shortage is only logged; any lines that were found are still saved.
                        if (quantityLeftToTransfer > 0)
                        {
                            s_log.WarnFormat("There is not enough stock available to replenish the location with code '{0}' for item with code '{1}'. There are '{2}' items missing.",
                                             destinationLocation,
                                             itemCode,
                                             quantityLeftToTransfer);
                        }
                    }
                }
                finally
                {
                    // Disposed whether saving worked or not; the null check covers a failure
                    // before the order was loaded or created.
                    if (replenishOrder != null)
                    {
                        replenishOrder.Dispose();
                    }
                }
                scope.Complete();
            }
            // The copy holds this location's claims on top of the earlier ones and becomes the
            // input for the next location.
            return listOfUsedStock;
        }

        /// <summary>
        /// Returns the first line that matches all the stock fields and still has status N, or
        /// null. Nullable keys are equal when both are null, and string.Compare treats two nulls as
        /// equal, so lines without a LUID or transactional key match rows without them. A line that
        /// is no longer status N is never reused, so a new line is added for that pile.
        /// </summary>
        private TordeniaMoveOrderLine GetMoveOrderLine(TordeniaMoveOrder replenishOrder, int? itemTransactionalInfoKey, int? luid, string qualityStatusCode,
                                                  string sourceStorLocCode, string itemCode)
        {
            TordeniaMoveOrderLine foundLine = null;

            foreach (TordeniaMoveOrderLine line in replenishOrder.Lines)
            {
                if (line.ItemTransactionalInfoKey == itemTransactionalInfoKey &&
                    line.SourceLogisticUnitIdentKey == luid &&
                    string.Compare(line.QualityStatusCode, qualityStatusCode) == 0 &&
                    string.Compare(line.SourceStorageLocationCode, sourceStorLocCode) == 0 &&
                    string.Compare(line.ItemCode, itemCode) == 0 &&
                    line.MoveOrderLineStatus == TordeniaMoveOrderStatus.N)
                {
                    foundLine = line;
                    break;
                }
            }

            return foundLine;
        }

        /// <summary>
        /// The caller owns and disposes the returned recordset. The item and destination codes are
        /// built into the query text using the connection's database culture.
        /// </summary>
        private ISboRecordset GetNotPickedReplenishOrders(string itemCode, string destinationCode)
        {
            string query = SboCommands.GetQueryGetNotPickedReplenishOrders(itemCode, destinationCode, Connection.DbCultureInfo);
            return SboRecordsetHelper.RunQuery(s_log, query, Connection);
        }
    }
}
