using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Data.SqlClient;

namespace Fensanix.Sbo.Logex.QualeVik
{
    /// <summary>
    /// The project's own query builders. Each method returns the SQL text its caller runs; values go into the
    /// text through SqlCommandHelper.FormatAndEscapeColumnValue.
    /// </summary>
    public static class SboCommands
    {
        public static string GetBatchAllocationsToProcess() => throw new NotImplementedException();
        public static string GetQueryGetBatchnumberForPicklistProposalNoMultipleBatchNumbers(string baseType, int baseEntry, int baseLine, DbTool dbTool) => throw new NotImplementedException();
        public static string GetQueryGetDisallowedLocationsForOrderByLevelLUID() => throw new NotImplementedException();
        public static string SetBySystemFlagForLockingsToTrue(Collection<int> lockingIds, CultureInfo cultureInfo) => throw new NotImplementedException();

        public static string GetQueryGetGoodsIssueData(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetGoodsReceiptData(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetWhsTransferData(int docEntry, string fromWhsColumn, string toWhsColumn, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetSalesReturnData(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();

        public static string GetQueryGetPurchaseDeliveryExportFlag(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetPurchaseDeliveryData(int deliveryDocEntry, int? lineNum, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string CheckExportSalesDeliveryNoteNeeded(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetScheduledDate(string numAtCard, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetNumberOfColli(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetLogUnitSupplierLogisticUnitID(IEnumerable<int> luids, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetSalesDeliveryHeaderData(int docEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetInitator(string initiatorCode, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetSalesOrderLineData(int docEntry, int lineNum, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetSalesDeliveryLineData(int docEntry, int lineNum, CultureInfo cultureInfo) => throw new NotImplementedException();

        public static string GetBusinessPartnerData(string cardCode, string cardType, List<string> cardCodes, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetAddress(string cardCode, string cardType, List<string> cardCodes, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetSerialNumbersInStock(CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetStock(CultureInfo cultureInfo, Collection<string> manufacturerCodeList, Collection<string> vendorsToFilterOut) => throw new NotImplementedException();
        public static string GetQueryGetStockForPlant(Collection<string> notProducedVendors, Collection<string> plantsToFilterOut, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetGoodsReceiptLinesForMove(int moveDocEntry, CultureInfo cultureInfo, DbTool dbTool) => throw new NotImplementedException();
        public static string GetQueryGetPGRDetailsForMove(int moveDocEntry, CultureInfo cultureInfo, DbTool dbTool) => throw new NotImplementedException();
        public static string GetQueryGetMoveWithQualityChange(int moveDocEntry, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetSerialsByItri(int? luid, CultureInfo cultureInfo, DbTool dbTool) => throw new NotImplementedException();

        public static string GetDefaultContactPerson(string cardCode, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetWarehouseCodeForItem(string itemCode, DbTool dbTool) => throw new NotImplementedException();

        /// <summary>The stock a purchase delivery line brought in (one row per batch and logistic unit), with its batch and WMS warehouse.</summary>
        public static string GetQueryGetPurchaseDeliveryDataFromINVD(int docEntry, int lineNum, CultureInfo cultureInfo) =>
            "SELECT [d].[ItemCode], [d].[Quantity], [d].[QuantityPerUom], [d].[ItemTransactionalInfoKey], [i].[BatchNumber], [d].[LogUnitIdentKey], [d].[StorLocCode], [o].[TordeniaWhsCode]" +
            " FROM [TORDENIA_INVD] [d] LEFT JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [d].[ItemTransactionalInfoKey]" +
            " LEFT JOIN [TORDENIA_OSE] [o] ON [o].[Code] = [d].[StorLocCode]" +
            " WHERE [d].[BaseType] = '20' AND [d].[BaseEntry] = " + Fensanix.Foundation.Data.SqlClient.SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo) +
            " AND [d].[BaseLine] = " + Fensanix.Foundation.Data.SqlClient.SqlCommandHelper.FormatAndEscapeColumnValue(lineNum, cultureInfo) +
            " ORDER BY [d].[InternalKey]";

        /// <summary>Every row of the replenish view: per location and item its settings, stock, open order quantity and quantity to replenish.</summary>
        public static string GetQueryGetLocationsToReplenish() =>
            "SELECT * FROM " + SqlCommandHelper.EscapeTableName(Fensanix.Sbo.Logex.Data.ViewObjects.Definitions.Views.TordeniaBravetorLocationsToReplenishViewDefinition.NAME) +
            " ORDER BY [StorLocCode], [ItemCode]";

        /// <summary>The replenishment move orders (DocEntry, MoveOrderStatus) with a line of the item to the location that is not picked yet, oldest first.</summary>
        public static string GetQueryGetNotPickedReplenishOrders(string itemCode, string destinationCode, CultureInfo cultureInfo) =>
            "SELECT DISTINCT [h].[DocEntry], [h].[MoveOrderStatus] FROM [TORDENIA_MOHE] [h] INNER JOIN [TORDENIA_MOLI] [l] ON [l].[DocEntry] = [h].[DocEntry]" +
            " WHERE [h].[MoveOrderType] = " + SqlCommandHelper.FormatAndEscapeColumnValue("MoveOrderStorageLocationReplenish", cultureInfo) +
            " AND [l].[MoveOrderLineStatus] = 'N' AND [l].[ItemCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, cultureInfo) +
            " AND [l].[DestinationStorageLocationCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(destinationCode, cultureInfo) +
            " ORDER BY [h].[DocEntry]";

        /// <summary>
        /// The item's stock in the given statuses (and batch key) on the warehouse's other locations, those blocked for
        /// replenishment left out, first expiring batch first (no best-before date last).
        /// </summary>
        public static string GetQueryInventoryForFEFOReplenishment(string replenishStorLocCode, string tordeniaWarehouseCode, string itemCode, Collection<string> qualityStatusCodes, string orderBy, int? itriKey, DbTool dbTool)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "SELECT [i].[ItemCode], [m].[ItemName], [m].[InventoryUom] AS [Uom], [i].[StorLocCode], [i].[QualityStatusCode]," +
                " [i].[ItemTransactionalInfoKey] AS [ItemTransactionalKey], [t].[BatchNumber], [i].[LogUnitIdentKey] AS [LUID], [i].[Quantity]" +
                " FROM [TORDENIA_INVE] [i] INNER JOIN [TORDENIA_OSE] [o] ON [o].[Code] = [i].[StorLocCode]" +
                " LEFT JOIN [OITM] [m] ON [m].[ItemCode] = [i].[ItemCode] LEFT JOIN [TORDENIA_ITRI] [t] ON [t].[InternalKey] = [i].[ItemTransactionalInfoKey]" +
                " WHERE [i].[ItemCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, c) +
                " AND [o].[TordeniaWhsCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(tordeniaWarehouseCode, c) +
                " AND [i].[StorLocCode] <> " + SqlCommandHelper.FormatAndEscapeColumnValue(replenishStorLocCode, c) +
                " AND [i].[QualityStatusCode] IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(qualityStatusCodes, c) + ") AND [i].[Quantity] > 0" +
                " AND [i].[StorLocCode] NOT IN (SELECT [Code] FROM " + SqlCommandHelper.EscapeTableName(BusinessObjects.Definitions.Tables.TordeniaBlockReplenishmentTableMOV.NAME) + ")" +
                (itriKey == null ? "" : " AND [i].[ItemTransactionalInfoKey] = " + SqlCommandHelper.FormatAndEscapeColumnValue(itriKey, c)) +
                " ORDER BY CASE WHEN [t].[BestBeforeDate] IS NULL THEN 1 ELSE 0 END, [t].[BestBeforeDate], [t].[BatchNumber], [i].[StorLocCode], [i].[LogUnitIdentKey]";
        }

        public static string GetQueryGetDataFromView(int docEntry, string viewName, CultureInfo cultureInfo) =>
            "SELECT * FROM " + SqlCommandHelper.EscapeTableName(viewName) +
            " WHERE " + SqlCommandHelper.EscapeColumnName("DocEntry") + " = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo);
    }
}
