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
        /// <summary>The initiator (principal): the business partner with this code, its name and its two flags.</summary>
        public static string GetQueryGetInitator(string initiatorCode, CultureInfo cultureInfo) =>
            "SELECT [CardCode], [CardName], [U_TORDENIA_DR_MNGD_BP], [U_TORDENIA_DR_SND_SOC] FROM [OCRD] WHERE [CardCode] = " +
            SqlCommandHelper.FormatAndEscapeColumnValue(initiatorCode, cultureInfo);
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

        /// <summary>The business partner's name, default contact person and default ship-to address (one row; no row for an unknown partner).</summary>
        public static string GetDefaultContactPerson(string cardCode, CultureInfo cultureInfo) =>
            "SELECT [c].[CardName], [c].[CntctPrsn], [a].[Street], [a].[City], [a].[ZipCode], [a].[Country] FROM [OCRD] [c]" +
            " LEFT JOIN [CRD1] [a] ON [a].[CardCode] = [c].[CardCode] AND [a].[AdresType] = 'S' AND [a].[Address] = [c].[ShipToDef]" +
            " WHERE [c].[CardCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(cardCode, cultureInfo);
        /// <summary>The item's default warehouse (DfltWH); no row for an unknown item.</summary>
        public static string GetQueryGetWarehouseCodeForItem(string itemCode, DbTool dbTool) =>
            Fensanix.Sbo.Logex.Data.SboCommands.GetQueryGetWarehouseCodeForItem(itemCode, dbTool);

        public static string GetQueryGetPurchaseDeliveryDataFromINVD(int docEntry, int lineNum, CultureInfo cultureInfo) => throw new NotImplementedException();

        public static string GetQueryGetLocationsToReplenish() => throw new NotImplementedException();
        public static string GetQueryGetNotPickedReplenishOrders(string itemCode, string destinationCode, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryInventoryForFEFOReplenishment(string replenishStorLocCode, string tordeniaWarehouseCode, string itemCode, Collection<string> qualityStatusCodes, string orderBy, int? itriKey, DbTool dbTool) => throw new NotImplementedException();

        public static string GetQueryGetDataFromView(int docEntry, string viewName, CultureInfo cultureInfo) => throw new NotImplementedException();
    }
}
