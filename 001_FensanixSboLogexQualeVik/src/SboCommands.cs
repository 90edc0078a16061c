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
        /// <summary>
        /// The open lines of open sales orders of customers that allow batch allocation (U_TORDENIA_MOV_ALLOWALL = Y),
        /// with their open quantity less what their lockings already reserve, where that leaves something. A customer
        /// with "Force Batch Selection?" (U_TORDENIA_DR_FBSE) other than N gets one batch per line; no customer field
        /// speaks of shelf life, so the item's shelf life is always asked (AllowShelfLife N).
        /// </summary>
        public static string GetBatchAllocationsToProcess() =>
            "SELECT [l].[ItemCode], [l].[U_TORDENIA_BATC] AS [BatchNumber]," +
            " CASE WHEN [c].[U_TORDENIA_DR_FBSE] = 'N' THEN 'Y' ELSE 'N' END AS [AllowMultipleBatches], 'N' AS [AllowShelfLife]," +
            " '17' AS [ObjType], [l].[DocEntry], [l].[LineNum], [l].[WhsCode] AS [SboWhsCode], [o].[CardCode], [c].[CardName], [l].[ShipDate]," +
            " [l].[OpenQty] - COALESCE([r].[Quantity], 0) AS [Quantity]" +
            " FROM [ORDR] [o] INNER JOIN [RDR1] [l] ON [l].[DocEntry] = [o].[DocEntry] INNER JOIN [OCRD] [c] ON [c].[CardCode] = [o].[CardCode]" +
            " LEFT JOIN (SELECT [BaseEntry], [BaseLine], SUM([Quantity]) AS [Quantity] FROM [TORDENIA_INLD] WHERE [BaseType] = '17'" +
            " GROUP BY [BaseEntry], [BaseLine]) [r] ON [r].[BaseEntry] = [l].[DocEntry] AND [r].[BaseLine] = [l].[LineNum]" +
            " WHERE [o].[DocStatus] = 'O' AND [l].[LineStatus] = 'O' AND [c].[U_TORDENIA_MOV_ALLOWALL] = 'Y' AND [l].[OpenQty] > COALESCE([r].[Quantity], 0)" +
            " ORDER BY [l].[ShipDate], [l].[DocEntry], [l].[LineNum]";

        /// <summary>The batch the line's earlier lockings took, so that the line stays on one batch.</summary>
        public static string GetQueryGetBatchnumberForPicklistProposalNoMultipleBatchNumbers(string baseType, int baseEntry, int baseLine, DbTool dbTool) =>
            "SELECT [i].[BatchNumber] AS [DistNumber] FROM [TORDENIA_INLD] [l] INNER JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [l].[ItemTransactionalInfoKey]" +
            " WHERE [l].[BaseType] = " + SqlCommandHelper.FormatAndEscapeColumnValue(baseType, CultureInfo.InvariantCulture) +
            " AND [l].[BaseEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(baseEntry, CultureInfo.InvariantCulture) +
            " AND [l].[BaseLine] = " + SqlCommandHelper.FormatAndEscapeColumnValue(baseLine, CultureInfo.InvariantCulture) + " ORDER BY [l].[InternalKey]";

        /// <summary>The storage locations whose stock is not allocated.</summary>
        public static string GetQueryGetDisallowedLocationsForOrderByLevelLUID() =>
            "SELECT [Code] FROM [TORDENIA_OSE] WHERE [DisallowAllocation] = 'Y'";

        public static string SetBySystemFlagForLockingsToTrue(Collection<int> lockingIds, CultureInfo cultureInfo) =>
            "UPDATE [TORDENIA_INLD] SET [U_MOV_BySystem] = 'Y' WHERE [InternalKey] IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(lockingIds, cultureInfo) + ")";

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

        public static string GetQueryGetPurchaseDeliveryDataFromINVD(int docEntry, int lineNum, CultureInfo cultureInfo) => throw new NotImplementedException();

        public static string GetQueryGetLocationsToReplenish() => throw new NotImplementedException();
        public static string GetQueryGetNotPickedReplenishOrders(string itemCode, string destinationCode, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryInventoryForFEFOReplenishment(string replenishStorLocCode, string tordeniaWarehouseCode, string itemCode, Collection<string> qualityStatusCodes, string orderBy, int? itriKey, DbTool dbTool) => throw new NotImplementedException();

        public static string GetQueryGetDataFromView(int docEntry, string viewName, CultureInfo cultureInfo) => throw new NotImplementedException();
    }
}
