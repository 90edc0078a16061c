/*
 * Reserves free warehouse stock against open sales-document lines by creating or enlarging
 * inventory locking records. AllocateBatches reads the lines to process and gives each one its own
 * transaction. Within it, the method chooses an optional batch filter and fetches RELEASED free
 * stock through GetFreeStock. It then walks that stock in the configured order, locking quantity
 * until the line's open quantity is covered or the stock runs out. A stock row is locked only
 * after CheckFreeStockItem passes, and in the three FEFO pick-location orderings also
 * CheckFreeStockItemSpecific and CheckFreeStockItemSpecificLuid. In those orderings, stock at
 * locations from GetDisallowedLocationsForOrderByLevelLUID is skipped; that list is read once into
 * a static field shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.BusinessObjects.Convertors;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data.SearchObjects;
using Fensanix.Sbo.Logex.Data.SearchParams;
using Fensanix.Foundation.Collections;
using System.Collections.ObjectModel;
using Fensanix.Sbo.Logex.Data.ViewObjects;
using System.Linq;
using Fensanix.Foundation;
using Fensanix.Foundation.Data;
using System.Transactions;


namespace Fensanix.Sbo.Logex.QualeVik.Providers
{
    /// <summary>
    /// A batch allocation provider for the client QUALEVIK.
    /// </summary>
    public class TordeniaBatchAllocationProviderQualeVik : SboProvider
    {
        #region Constructor(s)
        /// <summary>
        /// A default constructor.
        /// </summary>
        /// <param name="conn">A connection that should be used during database communication by this provider.</param>
        public TordeniaBatchAllocationProviderQualeVik(TordeniaDbConnection conn)
        {
            // The other methods use this connection for every query, every provider they create
            // and every transaction they enlist in. With the parameterless constructor, Connection
            // has to be set before AllocateBatches is called.
            Connection = conn;
        }

        /// <summary>
        /// A default constructor.
        /// </summary>
        public TordeniaBatchAllocationProviderQualeVik()
        { }
        #endregion

        #region Public method(s)
        /// <summary>
        /// Automatically calculates the batch allocations for all sales orders (documents) that have not been successfully completed yet.
        /// Calculation will process only complete batch numbers.
        /// </summary>
        public void AllocateBatches()
        {
            // Only stock in this quality status is fetched for allocation. The per-row checks
            // later test each stock row's own status.
            Collection<string> qualityStatusesThatCanBeShipped = new Collection<string>() { "RELEASED" };

            // Every row of this query is one document line to allocate. Its columns (ItemCode,
            // BatchNumber, ObjType, DocEntry, LineNum, SboWhsCode, Quantity and so on) drive
            // everything below.
            string commandText = SboCommands.GetBatchAllocationsToProcess();

            // Both providers share the one connection, so their reads and writes take part in
            // whatever transaction the connection is enlisted in.
            var luProvider = new TordeniaInventoryLockingDetailProvider(Connection);
            var whsProvider = new TordeniaOseWarehouseProvider(Connection);

            // The ordering comes from the PST-ORDB parameter of the pick-list proposal generator
            // and is turned into a FreeStockOrderBy value. The three FEFO_PickLocation* values
            // switch on storage-location filtering, logistic-unit handling and the two extra stock
            // checks further down.
            FreeStockOrderBy freeStockOrderBy = TordeniaFreeStockOrderByConvertor.GetFreeStockOrderByParam(TordeniaParameterValueProvider.GetParameterValue<string>(new TordeniaPickListProposalProvider(Connection).GetParametersProposalGenerator(), "PST-ORDB", "FEFO_PickLocation"), FreeStockOrderBy.QualityStatusMinimumDaysDoc);
            // The list is read once before the loop, so every document line uses the same set of
            // excluded locations.
            Collection<string> disallowedLocations = GetDisallowedLocationsForOrderByLevelLUID();

            // The outer recordset stays open for the whole run, while each of its rows gets a
            // separate transaction.
            using (ISboRecordset oRs = SboRecordsetHelper.RunQuery(s_log, commandText, Connection))
            {
                while (!oRs.EoF)
                {
                    // A line whose processing throws leaves this scope without Complete. Its
                    // lockings are then rolled back, and the exception leaves AllocateBatches, so
                    // later lines are not processed.
                    using (TransactionScope tran = TordeniaDbConnection.GetNewTransactionScope())
                    {
                        // The connection must be enlisted in the new ambient transaction. Without
                        // it, the reads, BO updates and flag update below would not belong to this
                        // line's scope.
                        Connection.EnlistTransaction(Transaction.Current);

                        string itemCode = oRs.GetTypedValue<string>("ItemCode");
                        string batchNumber = oRs.GetTypedValue<string>("BatchNumber");
                        // This flag is true when the column holds "Y". In that case no batch
                        // filter is looked up, and no per-batch sufficiency test is made.
                        bool batchAssignedOnOnlyOneRow = oRs.GetTypedValue<string>("AllowMultipleBatches") == "Y";
                        // This value is passed to GetFreeStock as its
                        // addShelfLifeToDateToGetExpiredStock argument.
                        bool shelfLifeIsNotAllowed = oRs.GetTypedValue<string>("AllowShelfLife") != "Y";
                        string baseType = oRs.GetTypedValue<string>("ObjType");
                        int baseEntry = oRs.GetTypedValue<int>("DocEntry");
                        int baseLine = oRs.GetTypedValue<int>("LineNum");
                        
                        string whsCode = oRs.GetTypedValue<string>("SboWhsCode");
                        string cardCode = oRs.GetTypedValue<string>("CardCode");
                        string cardName = oRs.GetTypedValue<string>("CardName");
                        DateTime estimatedShippingDate = oRs.GetTypedValue<DateTime>("ShipDate");
                        
                        // The open quantity is the amount the locking loop tries to cover, in
                        // units of the free stock rows' Quantity.
                        double openQuantity = oRs.GetTypedValue<double>("Quantity");
                        
                        // This holds only the IDs of lockings created for this line. Lockings that
                        // were merged into existing ones are not collected here.
                        Collection<int> newlockingDetailIds = new Collection<int>();

                        string batchNumberForQuery = null;
                        string tordeniaWarehouseCode = whsProvider.GetTordeniaWarehouseCodeForSboWarehouse(whsCode, true);

                        // The batch filter stays null, meaning no batch restriction, when the flag
                        // is true or when no batch can be found for the line.
                        if (!batchAssignedOnOnlyOneRow) //if we have more batch numbers for one item, we have to sort the result by batch number
                        {
                            //check, if the source document has already batch numbers allocated (for instance RDN1)
                            if (!String.IsNullOrEmpty(batchNumber))
                            {
                                batchNumberForQuery = batchNumber;
                            }
                            else
                            {
                                // This reuses commandText. The outer query has already run, so
                                // overwriting it here does not affect the outer recordset.
                                commandText = SboCommands.GetQueryGetBatchnumberForPicklistProposalNoMultipleBatchNumbers(baseType, baseEntry, baseLine, Connection.DbTool);

                                using (ISboRecordset oRsBatchNumber = SboRecordsetHelper.RunQuery(s_log, commandText, Connection))
                                {
                                    // Only the first returned DistNumber is used. An empty result
                                    // leaves the filter null.
                                    if (!oRsBatchNumber.EoF)
                                    {
                                        batchNumberForQuery = oRsBatchNumber.GetTypedValue<string>("DistNumber");
                                    }
                                }
                            }
                        }

                        // The call passes luid null and notExpiredStock true, so expired stock is
                        // not requested. In the FEFO pick-location orderings the rows are grouped
                        // by storage location and logistic unit.
                        using (TordeniaGetFreeStockBatchNumberBestBeforeDateView freeStockView = GetFreeStock(qualityStatusesThatCanBeShipped, tordeniaWarehouseCode, itemCode, cardCode, estimatedShippingDate, batchNumberForQuery, null, true, freeStockOrderBy, shelfLifeIsNotAllowed))
                        {
                            // This dictionary stays empty when batchAssignedOnOnlyOneRow is true.
                            // Otherwise it ends up holding only the batches whose total free
                            // quantity alone covers the open quantity.
                            TordeniaSortedDictionary<string, double> batchesSufficientForDocument = new TordeniaSortedDictionary<string, double>();

                            if (!batchAssignedOnOnlyOneRow)
                            {
                                TordeniaSortedDictionary<string, double> quantityPerBatchNumber = new TordeniaSortedDictionary<string, double>();

                                // The first pass only totals the quantity per batch. It runs over
                                // the same rows the allocation pass will use, with the same
                                // disallowed-location filter.
                                while (!freeStockView.EoF)
                                {
                                    string storageLocation = null;
                                    if (freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocation || freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocationFromDate || freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocationFromDateNoExpired)
                                    {
                                        storageLocation = freeStockView["StorLocCode"] as string;
                                    }

                                    // When the ordering is not a FEFO pick-location one,
                                    // storageLocation stays null, so every row counts.
                                    if (String.IsNullOrEmpty(storageLocation) || !disallowedLocations.Contains(storageLocation))
                                    {
                                        double quantity = freeStockView.Quantity;

                                        // Rows without a batch are totalled under the key "",
                                        // which keeps the dictionary key non-null.
                                        string batchNumber1 = String.IsNullOrEmpty(freeStockView.BatchNumber) ? "" : freeStockView.BatchNumber;
                                        
                                        double qtyForBatchNumberSum;
                                        // On a miss, TryGetValue leaves the sum at 0, so the first
                                        // row of a batch starts its total.
                                        quantityPerBatchNumber.TryGetValue(batchNumber1, out qtyForBatchNumberSum);
                                        quantityPerBatchNumber[batchNumber1] = qtyForBatchNumberSum + quantity;
                                    }

                                    freeStockView.MoveNext();
                                }

                                // The view is rewound here so that the allocation pass below reads
                                // the stock again from the first row.
                                freeStockView.MoveFirst();

                                foreach (KeyValuePair<string, double> kvp in quantityPerBatchNumber)
                                {
                                    // For example, with an open quantity of 8 and totals A=5, B=9,
                                    // C=8, batches B and C qualify, because the test uses
                                    // greater-than-or-equal.
                                    if (kvp.Value >= openQuantity)
                                    {
                                        batchesSufficientForDocument.Add(kvp.Key, kvp.Value);
                                    }
                                }
                            }

                            // An empty view, or a batch-restricted line with no single sufficient
                            // batch, leaves this line with no lockings. Its transaction still
                            // completes.
                            if (freeStockView.RecordCount > 0)
                            {
                                if (batchAssignedOnOnlyOneRow || batchesSufficientForDocument.Count > 0)
                                {
                                    double remainingQuantity = openQuantity;

                                    while (!freeStockView.EoF)
                                    {
                                        string storageLocation = null;
                                        // The logistic unit is read only in the FEFO pick-location
                                        // orderings. Otherwise it stays null, and the locking
                                        // level stays ItemQuantity.
                                        int? luid = null;
                                        if (freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocation || freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocationFromDate || freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocationFromDateNoExpired)
                                        {
                                            storageLocation = freeStockView["StorLocCode"] as string;
                                            luid = Convertor.ConvertToInt32Nullable(freeStockView["LogUnitIdentKey"]);
                                        }

                                        string batchNumber1 = String.IsNullOrEmpty(freeStockView.BatchNumber) ? "" : freeStockView.BatchNumber;

                                        if (String.IsNullOrEmpty(storageLocation) || !disallowedLocations.Contains(storageLocation))
                                        {
                                            if (batchAssignedOnOnlyOneRow ||
                                                batchesSufficientForDocument.ContainsKey(batchNumber1))
                                            {
                                                // When several batches qualify, the first qualifying
                                                // row met in the view's order collapses the
                                                // dictionary to that batch alone. In the A/B/C
                                                // example, if a B row comes first, C rows are
                                                // skipped from then on. After the collapse the count
                                                // is 1, so this happens at most once per line.
                                                if (!batchAssignedOnOnlyOneRow &&
                                                    batchesSufficientForDocument.Count > 1)
                                                {
                                                    batchesSufficientForDocument.Clear();
                                                    batchesSufficientForDocument.Add(batchNumber1, 0.0);
                                                }

                                                double freeStockQuantity = freeStockView.Quantity;
                                                // For example, with an open quantity of 12 and rows
                                                // of 5 and 10, the first row locks 5, leaving 7, and
                                                // the second row locks 7.
                                                double quantityToCreateLocking = Math.Min(remainingQuantity, freeStockQuantity);

                                                // The aggregate check always runs. The
                                                // location/batch check and the logistic-unit check
                                                // are added only in the FEFO pick-location
                                                // orderings. A row failing any of them is skipped
                                                // without a locking, and the loop moves on to the
                                                // next row.
                                                if (
                                                        CheckFreeStockItem(
                                                            tordeniaWarehouseCode,
                                                            itemCode,
                                                            freeStockView.QualityStatusCode,
                                                            quantityToCreateLocking,
                                                            freeStockOrderBy
                                                            )
                                                        &&
                                                        (
                                                            (freeStockOrderBy != FreeStockOrderBy.FEFO_PickLocation && freeStockOrderBy != FreeStockOrderBy.FEFO_PickLocationFromDate && freeStockOrderBy != FreeStockOrderBy.FEFO_PickLocationFromDateNoExpired)
                                                            ||
                                                            (
                                                                CheckFreeStockItemSpecific(
                                                                    tordeniaWarehouseCode,
                                                                    itemCode,
                                                                    freeStockView.QualityStatusCode,
                                                                    freeStockView.ItemTransactionalInfoKey,
                                                                    quantityToCreateLocking,
                                                                    Convertor.ConvertToInt32Nullable(freeStockView["LogUnitIdentKey"]),
                                                                    freeStockOrderBy
                                                                    )
                                                                &&
                                                                CheckFreeStockItemSpecificLuid(
                                                                    tordeniaWarehouseCode,
                                                                    itemCode,
                                                                    freeStockView.QualityStatusCode,
                                                                    freeStockView.ItemTransactionalInfoKey,
                                                                    quantityToCreateLocking,
                                                                    Convertor.ConvertToInt32Nullable(freeStockView["LogUnitIdentKey"]),
                                                                    freeStockOrderBy
                                                                    )
                                                            )
                                                        )
                                                    )
                                                {
                                                    // The Specified level is used only when a FEFO
                                                    // pick-location ordering supplied a logistic unit.
                                                    // Every other case locks at ItemQuantity level.
                                                    TordeniaInventoryLockingLevel lockingLevel = TordeniaInventoryLockingLevel.ItemQuantity;
                                                    if (freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocation || freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocationFromDate || freeStockOrderBy == FreeStockOrderBy.FEFO_PickLocationFromDateNoExpired)
                                                    {
                                                        if (luid != null)
                                                        {
                                                            lockingLevel = TordeniaInventoryLockingLevel.Specified;
                                                        }
                                                    }
                                                    // This looks for an existing locking with the same
                                                    // item, batch key, logistic unit, quality status,
                                                    // level, warehouse and base document line. A match
                                                    // is enlarged instead of creating a duplicate
                                                    // record.
                                                    CollectionWithDispose<TordeniaInventoryLockingDetail> inventoryLockings = luProvider.GetInventoryLockingDetailsByProductAndBase(
                                                        itemCode,
                                                        freeStockView.ItemTransactionalInfoKey,
                                                        luid,
                                                        freeStockView.QualityStatusCode,
                                                        null,
                                                        lockingLevel,
                                                        baseType,
                                                        baseEntry,
                                                        baseLine,
                                                        tordeniaWarehouseCode,
                                                        true);

                                                    if (inventoryLockings != null && inventoryLockings.Count > 0)
                                                    {
                                                        // Only the first match is enlarged, by the quantity
                                                        // taken from this row.
                                                        inventoryLockings[0].Quantity += quantityToCreateLocking;
                                                        luProvider.UpdateBO(inventoryLockings[0], false, false);
                                                    }
                                                    else
                                                    {
                                                        using (TordeniaInventoryLockingDetail ild = luProvider.GetNewBO())
                                                        {
                                                            ild.BaseEntry = baseEntry;
                                                            ild.BaseLine = baseLine;
                                                            ild.BaseType = baseType;
                                                            ild.CardCode = cardCode;
                                                            ild.CardName = cardName;
                                                            ild.InventoryLockingLevel = lockingLevel;
                                                            // New lockings are created in the RESERVED lock
                                                            // status.
                                                            ild.InventoryLockStatusCode = "RESERVED";
                                                            ild.ItemCode = itemCode;
                                                            ild.ItemTransactionalInfoKey = freeStockView.ItemTransactionalInfoKey;
                                                            ild.LogisticUnitIdentKey = luid;
                                                            ild.TordeniaWhsCode = tordeniaWarehouseCode;
                                                            ild.QualityStatusCode = freeStockView.QualityStatusCode;
                                                            ild.Quantity = quantityToCreateLocking;

                                                            // The value returned by AddBO is converted to an int
                                                            // and kept, so that only the records created here
                                                            // get the by-system flag afterwards.
                                                            newlockingDetailIds.Add(Convert.ToInt32(luProvider.AddBO(ild)));
                                                        }
                                                    }
                                                    if (inventoryLockings != null)
                                                    {
                                                        // The collection is disposed whether or not a match
                                                        // was used. When no match was found, the disposal
                                                        // happens after the new record has been added.
                                                        inventoryLockings.Dispose();
                                                    }
                                                    remainingQuantity -= quantityToCreateLocking;
                                                    // The loop ends early only when the remainder is
                                                    // exactly zero. Otherwise it runs to the end of the
                                                    // view, locking nothing more once remainingQuantity
                                                    // is 0.
                                                    if (remainingQuantity == 0)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        freeStockView.MoveNext();
                                    }
                                }
                            }
                        }
                        // The flag is set in a single command for the whole line, inside the same
                        // transaction as the lockings it refers to.
                        if (newlockingDetailIds.Count > 0)
                        {
                            commandText = SboCommands.SetBySystemFlagForLockingsToTrue(newlockingDetailIds, Connection.DbCultureInfo);
                            SboRecordsetHelper.RunQueryNoReturn(s_log, commandText, Connection);
                        }

                        // Completing the scope commits this line's lockings and flag update
                        // together.
                        tran.Complete();
                    }

                    // The outer recordset moves on only after the line's scope has been disposed,
                    // so each line's work is committed or rolled back separately.
                    oRs.MoveNext();
                }
            }
        }
        #endregion

        #region Protected method(s)

        /// <summary>
        /// Get the available stock for the input parameters.
        /// </summary>
        /// <param name="qualityStatusesThatCanBeShipped">A list of quality statuses that we want as starting point.</param>
        /// <param name="tordeniaWarehouseCode">The TORDENIA warehouse code that we want.</param>
        /// <param name="itemCode">The item code that we want.</param>
        /// <param name="cardCode">The card code that we should use to filter out some locations.</param>
        /// <param name="orderBy">Indication of how the result should be ordered.</param>
        /// <param name="addShelfLifeToDateToGetExpiredStock">Indication if the shelf life of the product should be taken into account during the retrieval of the stock.</param>
        /// <param name="dueDate">The due date.</param>
        private TordeniaGetFreeStockBatchNumberBestBeforeDateView GetFreeStock(IList<string> qualityStatusesThatCanBeShipped, string tordeniaWarehouseCode, string itemCode, string cardCode, DateTime dueDate, string batchNumber, int? luid, bool notExpiredStock, FreeStockOrderBy orderBy, bool addShelfLifeToDateToGetExpiredStock)
        {
            // The provider uses this class's connection, so the free-stock read joins the caller's
            // transaction when there is one.
            var logProvider = new TordeniaInventoryProvider(Connection);

            var freeStockParams = new GetFreeStockParams();
            // This is the grouping when no logistic unit is involved. The branch below replaces it
            // for logistic units or the FEFO pick-location orderings.
            freeStockParams.GroupingLevel = InventoryGroupingLevel.GroupByStorageLocationAndBatch;

            freeStockParams.ItemCode = itemCode;
            freeStockParams.CardCode = cardCode;
            // The due date is the reference date for deciding expiry. The shelf-life flag set
            // below decides whether shelf life is added to it.
            freeStockParams.DateToGetExpiredStock = dueDate;

            freeStockParams.QualityStatusCodes = qualityStatusesThatCanBeShipped;
            freeStockParams.TordeniaWarehouseCode = tordeniaWarehouseCode;
            // The caller passes notExpiredStock true, so GetExpiredStock is false in the shown
            // call.
            freeStockParams.GetExpiredStock = !notExpiredStock;

            freeStockParams.AddShelfLifeToDateToGetExpiredStock = addShelfLifeToDateToGetExpiredStock;
            freeStockParams.OrderBy = orderBy;
            freeStockParams.BatchNumber = batchNumber;
            // The batch filter is applied to both fields alike. A null value applies no batch
            // restriction.
            freeStockParams.BatchNumberForTotalTable = batchNumber;

            // The FEFO pick-location orderings force grouping by location and logistic unit even
            // when luid is null. That is why AllocateBatches can read StorLocCode and
            // LogUnitIdentKey from the rows in those orderings.
            if (luid != null || orderBy == FreeStockOrderBy.FEFO_PickLocation || orderBy == FreeStockOrderBy.FEFO_PickLocationFromDate || orderBy == FreeStockOrderBy.FEFO_PickLocationFromDateNoExpired)
            {
                freeStockParams.LogisticUnitIdentificationKey = luid;
                freeStockParams.GroupingLevel = InventoryGroupingLevel.GroupByStorageLocationAndLU;
            }
            freeStockParams.ExcludeLostAndFound = true;
            // Disallowed locations are excluded here by the free-stock query as well. In FEFO
            // pick-location orderings, AllocateBatches additionally filters against its own cached
            // list.
            freeStockParams.ExcludeDisallowedLocations = true;

            return logProvider.GetFreeStock<TordeniaGetFreeStockBatchNumberBestBeforeDateView>(freeStockParams);
        }

        /// <summary>
        /// Get a list of locations whose stock should not be allocated.
        /// </summary>
        /// <returns>A list of storage locations.</returns>
        private Collection<string> GetDisallowedLocationsForOrderByLevelLUID()
        {
            // The list is cached in a static field for the life of the process, once it is read
            // whole. Later changes to the table are not picked up until restart.
            if (s_listOfDisallowedLocations == null)
            {
                // Duplicate codes from the query are dropped, so each location appears once.
                Collection<string> listOfDisallowedLocations = new Collection<string>();
                string commandText = SboCommands.GetQueryGetDisallowedLocationsForOrderByLevelLUID();

                using (ISboRecordset oRs = SboRecordsetHelper.RunQuery(s_log, commandText, Connection))
                {
                    while (!oRs.EoF)
                    {
                        string code = oRs.GetTypedValue<string>("Code");
                        if (!listOfDisallowedLocations.Contains(code))
                        {
                            listOfDisallowedLocations.Add(code);
                        }

                        oRs.MoveNext();
                    }
                }
                // The static field is assigned only after the whole recordset has been read. A
                // query failure leaves the cache null, and the next call tries again.
                s_listOfDisallowedLocations = listOfDisallowedLocations;
            }

            return s_listOfDisallowedLocations;
        }

        /// <summary>
        /// Indicates if the calculated batch allocation exists in SAP.
        /// </summary>
        /// <param name="tordeniaWarehouseCode">The TORDENIA warehouse code that we want.</param>
        /// <param name="itemCode">The item code that we want.</param>
        /// <param name="qualityStatusCode">The quality status code that we should use as starting point for retrieving the free stock.</param>
        /// <param name="openQuantity">The quantity of the line that needs to be fulfilled.</param>
        /// <param name="orderBy">Indication of how the result should be ordered.</param>
        private bool CheckFreeStockItem(string tordeniaWarehouseCode, string itemCode, string qualityStatusCode, double openQuantity, FreeStockOrderBy orderBy)
        {
            // This overload wraps the single status into a list and drops the free quantity that
            // the full overload reports.
            double freeQuantity;
            Collection<string> qualityStatusCodes = new Collection<string>();
            qualityStatusCodes.Add(qualityStatusCode);

            return CheckFreeStockItem(tordeniaWarehouseCode, itemCode, qualityStatusCodes, openQuantity, orderBy, out freeQuantity);
        }

        /// <summary>
        /// Indicates if the calculated batch allocation exists in SAP.
        /// </summary>
        /// <param name="tordeniaWarehouseCode">The TORDENIA warehouse code that we want.</param>
        /// <param name="itemCode">The item code that we want.</param>
        /// <param name="qualityStatusCodes">The quality status codes that we should use as starting point for retrieving the free stock.</param>
        /// <param name="openQuantity">The quantity of the line that needs to be fulfilled.</param>
        /// <param name="orderBy">Indication of how the result should be ordered.</param>
        /// <param name="freeQty">Free quantity from stock (all LUIDs, all locations).</param>
        private bool CheckFreeStockItem(string tordeniaWarehouseCode, string itemCode, IList<string> qualityStatusCodes, double openQuantity, FreeStockOrderBy orderBy, out double freeQty)
        {
            // freeQty stays 0 when no stock row exists. It holds the row's quantity only in the
            // single-row case.
            freeQty = 0;

            var logProvider = new TordeniaInventoryProvider(Connection);
            var itemProvider = new TordeniaItemAllConnectionsProvider(Connection);

            var freeStockParams = new GetFreeStockParams();
            freeStockParams.ItemCode = itemCode;
			
            // Grouping at Item level with one warehouse and a set of statuses is expected to give
            // at most one row. More rows raise an exception instead of an answer.
            freeStockParams.GroupingLevel = InventoryGroupingLevel.Item;
            freeStockParams.QualityStatusCodes = qualityStatusCodes;
            freeStockParams.TordeniaWarehouseCode = tordeniaWarehouseCode;
            freeStockParams.OrderBy = orderBy;
            freeStockParams.ExcludeLostAndFound = true;

            using (TordeniaGetFreeStockItemQualityStatusView freeStockView =
                     logProvider.GetFreeStock<TordeniaGetFreeStockItemQualityStatusView>(freeStockParams))
            {
                // No row means no free stock, so the check fails. One row passes when its quantity
                // is at least the open quantity after the item's rounding, so equal amounts pass.
                switch (freeStockView.RecordCount)
                {
                    case 0:
                        return false;
                    case 1:
                        freeQty = freeStockView.Quantity;

                        if (freeStockView.Quantity < itemProvider.RoundQuantity(itemCode, openQuantity))
                        {
                            return false;
                        }
                        return true;
                    default:
                        // The error message names only the first status of the list.
                        throw new FensanixException(FensanixErrors.FreeStockForPickListReturnsMoreThanOneRow(s_log, itemCode, qualityStatusCodes[0]));
                }
            }
        }

        /// <summary>
        /// Indicates if the calculated batch allocation (stock per locaton/LUID) exists in SAP.
        /// </summary>
        /// <param name="tordeniaWarehouseCode">The TORDENIA warehouse code that we want.</param>
        /// <param name="itemCode">The item code that we want.</param>
        /// <param name="qualityStatusCode">The quality status code that we should use as starting point for retrieving the free stock.</param>
        /// <param name="itemTransactionalInfoKey">Item's transaction info key (batch or serial).</param>
        /// <param name="openQuantity">The quantity of the line that needs to be fulfilled.</param>
        private bool CheckFreeStockItemSpecific(string tordeniaWarehouseCode, string itemCode, string qualityStatusCode, int? itemTransactionalInfoKey, double openQuantity, int? luid, FreeStockOrderBy orderBy)
        {
            double freeQuantity;
            // This overload only drops the free quantity reported by the full overload.
            return CheckFreeStockItemSpecific(tordeniaWarehouseCode, itemCode, qualityStatusCode, itemTransactionalInfoKey, openQuantity, luid, orderBy, out freeQuantity);
        }

        /// <summary>
        /// Indicates if the calculated batch allocation exists in SAP.
        /// </summary>
        /// <param name="tordeniaWarehouseCode">The TORDENIA warehouse code that we want.</param>
        /// <param name="itemCode">The item code that we want.</param>
        /// <param name="qualityStatusCode">The quality status code that we should use as starting point for retrieving the free stock.</param>
        /// <param name="itemTransactionalInfoKey">Item's transaction info key (batch or serial).</param>
        /// <param name="openQuantity">The quantity of the line that needs to be fulfilled.</param>
        /// <param name="freeQty">Free quantity from stock (this specific LUID, this specific location).</param>
        private bool CheckFreeStockItemSpecific(string tordeniaWarehouseCode, string itemCode, string qualityStatusCode, int? itemTransactionalInfoKey, double openQuantity, int? luid, FreeStockOrderBy orderBy, out double freeQty)
        {
            freeQty = 0;

            var freeStockParams = new GetFreeStockParams();
            // The query is narrowed to one batch key, one logistic unit and one status at
            // location/batch grouping. A single row is therefore the expected result for a
            // specific stock position.
            freeStockParams.GroupingLevel = InventoryGroupingLevel.GroupByStorageLocationAndBatch;
            freeStockParams.ItemCode = itemCode;
            // The status is added to the list the parameters object already holds, not assigned as
            // a new list like in CheckFreeStockItem.
            freeStockParams.QualityStatusCodes.Add(qualityStatusCode);
            freeStockParams.ItemTransactionalInfoKey = itemTransactionalInfoKey;
            freeStockParams.LogisticUnitIdentificationKey = luid;
            freeStockParams.TordeniaWarehouseCode = tordeniaWarehouseCode;
            freeStockParams.OrderBy = orderBy;
            freeStockParams.ExcludeLostAndFound = true;

            var logProvider = new TordeniaInventoryProvider(Connection);
            var itemProvider = new TordeniaItemAllConnectionsProvider(Connection);

            using (TordeniaGetFreeStockBatchNumberBestBeforeDateView freeStockView = logProvider.GetFreeStock<TordeniaGetFreeStockBatchNumberBestBeforeDateView>(freeStockParams))
            {
                // This uses the same decision as the aggregate check: 0 rows fails, 1 row compares
                // against the rounded open quantity, and more rows throw.
                switch (freeStockView.RecordCount)
                {
                    case 0:
                        return false;
                    case 1:
                        freeQty = freeStockView.Quantity;

                        if (freeStockView.Quantity < itemProvider.RoundQuantity(itemCode, openQuantity))
                        {
                            return false;
                        }
                        return true;
                    default:
                        throw new FensanixException(FensanixErrors.FreeStockByLUIDForPickListReturnsMoreThanOneRow(s_log, itemCode, qualityStatusCode, itemTransactionalInfoKey, luid));
                }
            }
        }

        /// <summary>
        /// Indicates if the calculated batch allocation (stock per LUID) exists in SAP.
        /// </summary>
        /// <param name="tordeniaWarehouseCode">The TORDENIA warehouse code that we want.</param>
        /// <param name="itemCode">The item code that we want.</param>
        /// <param name="qualityStatusCode">The quality status code that we should use as starting point for retrieving the free stock.</param>
        /// <param name="itemTransactionalInfoKey">Item's transaction info key (batch or serial).</param>
        /// <param name="openQuantity">The quantity of the line that needs to be fulfilled.</param>
        private bool CheckFreeStockItemSpecificLuid(string tordeniaWarehouseCode, string itemCode, string qualityStatusCode, int? itemTransactionalInfoKey, double openQuantity, int? luid, FreeStockOrderBy orderBy)
        {
            var freeStockParams = new GetFreeStockParams();
            // Unlike CheckFreeStockItemSpecific, this check groups by storage location and sets
            // ForceSpecificLogisticUnitIdentificationKey, with the same batch, status and
            // logistic-unit filter.
            freeStockParams.GroupingLevel = InventoryGroupingLevel.StorageLocation;
            freeStockParams.ItemCode = itemCode;
            freeStockParams.QualityStatusCodes.Add(qualityStatusCode);
            freeStockParams.ItemTransactionalInfoKey = itemTransactionalInfoKey;
            freeStockParams.LogisticUnitIdentificationKey = luid;
            freeStockParams.ForceSpecificLogisticUnitIdentificationKey = true;
            freeStockParams.TordeniaWarehouseCode = tordeniaWarehouseCode;
            freeStockParams.OrderBy = orderBy;
            freeStockParams.ExcludeLostAndFound = true;

            var inventoryProvider = new TordeniaInventoryProvider(Connection);
            var itemProvider = new TordeniaItemAllConnectionsProvider(Connection);

            using (TordeniaGetFreeStockBatchNumberBestBeforeDateView freeStockView = inventoryProvider.GetFreeStock<TordeniaGetFreeStockBatchNumberBestBeforeDateView>(freeStockParams))
            {
                // Like the other checks, this fails on no row, compares on one row and throws on
                // several. It reuses the logistic-unit error message.
                switch (freeStockView.RecordCount)
                {
                    case 0:
                        return false;
                    case 1:
                        if (freeStockView.Quantity < itemProvider.RoundQuantity(itemCode, openQuantity))
                        {
                            return false;
                        }
                        return true;
                    default:
                        throw new FensanixException(FensanixErrors.FreeStockByLUIDForPickListReturnsMoreThanOneRow(s_log, itemCode, qualityStatusCode, itemTransactionalInfoKey, luid));
                }
            }
        }
        #endregion

        /// <summary>
        /// This single logger is shared by all instances and passed to every query helper and error
        /// builder in the class.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The field stays null until GetDisallowedLocationsForOrderByLevelLUID has read the table
        /// once. From then on, every instance in the process shares the list.
        /// </summary>
        private static Collection<string> s_listOfDisallowedLocations = null;
    }
}
