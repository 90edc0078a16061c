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

        /// <summary>The business partners (price list name joined), one principal (U_TORDENIA_DR_LISC) after the other; the codes given are left out.</summary>
        public static string GetBusinessPartnerData(string cardCode, string cardType, List<string> cardCodes, CultureInfo cultureInfo) =>
            "SELECT [C].[U_TORDENIA_DR_LISC], [C].[CardCode], [C].[CardName], [C].[CntctPrsn], [C].[CardType], [C].[frozenFor], [P].[ListName], [C].[LicTradNum]" +
            " FROM [OCRD] [C] LEFT JOIN [OPLN] [P] ON [P].[ListNum] = [C].[ListNum]" +
            BusinessPartnerFilter(cardCode, cardType, cardCodes, cultureInfo) + " ORDER BY [C].[U_TORDENIA_DR_LISC], [C].[CardCode]";
        /// <summary>The addresses of the same business partners as GetBusinessPartnerData, per partner.</summary>
        public static string GetAddress(string cardCode, string cardType, List<string> cardCodes, CultureInfo cultureInfo) =>
            "SELECT [A].[CardCode], [A].[AdresType], [A].[Street], [A].[StreetNo], [A].[City], [A].[ZipCode], [A].[Country]" +
            " FROM [CRD1] [A] INNER JOIN [OCRD] [C] ON [C].[CardCode] = [A].[CardCode]" +
            BusinessPartnerFilter(cardCode, cardType, cardCodes, cultureInfo) + " ORDER BY [A].[CardCode], [A].[AdresType], [A].[Address]";

        private static string BusinessPartnerFilter(string cardCode, string cardType, List<string> cardCodes, CultureInfo cultureInfo) =>
            " WHERE 1 = 1" +
            (string.IsNullOrEmpty(cardCode) ? "" : " AND [C].[CardCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(cardCode, cultureInfo)) +
            (string.IsNullOrEmpty(cardType) ? "" : " AND [C].[CardType] = " + SqlCommandHelper.FormatAndEscapeColumnValue(cardType, cultureInfo)) +
            (cardCodes == null ? "" : " AND [C].[CardCode] NOT IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(cardCodes, cultureInfo) + ")");
        public static string GetSerialNumbersInStock(CultureInfo cultureInfo) =>
            "SELECT [ItemCode], [ItemTransactionalInfoKey] AS [ItriKey], [SerialNumber] FROM [TORDENIA_SERIAL_NUMBER] WHERE [InStock] = 'Y'" +
            " ORDER BY [ItemCode], [ItemTransactionalInfoKey], [SerialNumber]";
        /// <summary>
        /// The stock per principal (the item's CardCode), item, batch, unit and quality status; a principal in
        /// vendorsToFilterOut is left out, except for the items made by a manufacturer in manufacturerCodeList.
        /// </summary>
        public static string GetQueryGetStock(CultureInfo cultureInfo, Collection<string> manufacturerCodeList, Collection<string> vendorsToFilterOut) =>
            "SELECT [T].[CardCode], [S].[ItemCode], [S].[ItemTransactionalInfoKey], [B].[BatchNumber], [B].[BestBeforeDate], [S].[Uom], [S].[QualityStatusCode]," +
            " SUM([S].[Quantity]) AS [Quantity]" +
            " FROM [TORDENIA_INVE] [S] INNER JOIN [OITM] [T] ON [T].[ItemCode] = [S].[ItemCode]" +
            " LEFT JOIN [OMRC] [M] ON [M].[FirmCode] = [T].[FirmCode] LEFT JOIN [TORDENIA_ITRI] [B] ON [B].[InternalKey] = [S].[ItemTransactionalInfoKey]" +
            " WHERE (COALESCE([T].[CardCode], '') NOT IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(vendorsToFilterOut, cultureInfo) + ")" +
            " OR [M].[FirmName] IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(manufacturerCodeList, cultureInfo) + "))" +
            " GROUP BY [T].[CardCode], [S].[ItemCode], [S].[ItemTransactionalInfoKey], [B].[BatchNumber], [B].[BestBeforeDate], [S].[Uom], [S].[QualityStatusCode]" +
            " ORDER BY [T].[CardCode], [S].[ItemCode], [B].[BatchNumber], [S].[QualityStatusCode]";
        /// <summary>
        /// The stock per principal, plant (the item's manufacturer), item, batch and quality status, leaving out the
        /// plants in plantsToFilterOut; the stock of notProducedVendors is given per WMS warehouse of its location.
        /// </summary>
        public static string GetQueryGetStockForPlant(Collection<string> notProducedVendors, Collection<string> plantsToFilterOut, CultureInfo cultureInfo)
        {
            string warehouse = "CASE WHEN [T].[CardCode] IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(notProducedVendors, cultureInfo) + ") THEN [W].[TordeniaWhsCode] END";
            return "SELECT [T].[CardCode], [M].[FirmName], [S].[ItemCode], [B].[BatchNumber], " + warehouse + " AS [TordeniaWhsCode], [S].[QualityStatusCode]," +
                " SUM([S].[Quantity]) AS [Quantity], [B].[BestBeforeDate]" +
                " FROM [TORDENIA_INVE] [S] INNER JOIN [OITM] [T] ON [T].[ItemCode] = [S].[ItemCode]" +
                " LEFT JOIN [OMRC] [M] ON [M].[FirmCode] = [T].[FirmCode] LEFT JOIN [TORDENIA_ITRI] [B] ON [B].[InternalKey] = [S].[ItemTransactionalInfoKey]" +
                " LEFT JOIN [TORDENIA_OSE] [W] ON [W].[Code] = [S].[StorLocCode]" +
                " WHERE COALESCE([M].[FirmName], '') NOT IN (" + SqlCommandHelper.FormatAndEscapeColumnValues(plantsToFilterOut, cultureInfo) + ")" +
                " GROUP BY [T].[CardCode], [M].[FirmName], [S].[ItemCode], [B].[BatchNumber], " + warehouse + ", [S].[QualityStatusCode], [B].[BestBeforeDate]" +
                " ORDER BY [T].[CardCode], [M].[FirmName], [S].[ItemCode], [B].[BatchNumber], [S].[QualityStatusCode]";
        }
        /// <summary>The lines of the move that put away a purchase delivery (BaseType 20).</summary>
        public static string GetQueryGetGoodsReceiptLinesForMove(int moveDocEntry, CultureInfo cultureInfo, DbTool dbTool) =>
            "SELECT [DocEntry], [LineNum], [DestLogUnitIdentKey] FROM [TORDENIA_MVLI] WHERE [DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(moveDocEntry, cultureInfo) +
            " AND [BaseType] = '20' ORDER BY [LineNum]";
        /// <summary>The purchase delivery the move put away: its header on every row, one row per move line.</summary>
        public static string GetQueryGetPGRDetailsForMove(int moveDocEntry, CultureInfo cultureInfo, DbTool dbTool) =>
            "SELECT [D].[DocNum], [D].[NumAtCard], [D].[CardCode], [D].[DocDate], [D].[Comments], [V].[ItemCode], [L].[Dscription], [V].[ItemTransactionalInfoKey]," +
            " [B].[BatchNumber], [B].[InternalBatchNumber], [B].[BestBeforeDate], [V].[Quantity], [V].[Uom], [V].[DestQualityStatusCode], [M].[FirmName], [L].[U_TORDENIA_DR_SAL_LINENUM]" +
            " FROM [TORDENIA_MVLI] [V] INNER JOIN [PDN1] [L] ON [L].[DocEntry] = [V].[BaseEntry] AND [L].[LineNum] = [V].[BaseLine]" +
            " INNER JOIN [OPDN] [D] ON [D].[DocEntry] = [L].[DocEntry] INNER JOIN [OITM] [T] ON [T].[ItemCode] = [V].[ItemCode]" +
            " LEFT JOIN [OMRC] [M] ON [M].[FirmCode] = [T].[FirmCode] LEFT JOIN [TORDENIA_ITRI] [B] ON [B].[InternalKey] = [V].[ItemTransactionalInfoKey]" +
            " WHERE [V].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(moveDocEntry, cultureInfo) + " AND [V].[BaseType] = '20' ORDER BY [V].[LineNum]";
        /// <summary>The lines of the move that change the quality status, per principal, with the warehouse of their source location.</summary>
        public static string GetQueryGetMoveWithQualityChange(int moveDocEntry, CultureInfo cultureInfo) =>
            "SELECT [T].[CardCode], [V].[ItemCode], [V].[Quantity], [B].[BestBeforeDate], [V].[Uom], [B].[BatchNumber], [V].[SrcQualityStatusCode], [V].[DestQualityStatusCode]," +
            " [V].[ReasonCode], [R].[Name], [V].[ReasonFreeText], [W].[TordeniaWhsCode], [M].[FirmName]" +
            " FROM [TORDENIA_MVLI] [V] INNER JOIN [OITM] [T] ON [T].[ItemCode] = [V].[ItemCode]" +
            " LEFT JOIN [OMRC] [M] ON [M].[FirmCode] = [T].[FirmCode] LEFT JOIN [TORDENIA_ITRI] [B] ON [B].[InternalKey] = [V].[ItemTransactionalInfoKey]" +
            " LEFT JOIN [TORDENIA_REASON] [R] ON [R].[Code] = [V].[ReasonCode] LEFT JOIN [TORDENIA_OSE] [W] ON [W].[Code] = [V].[SrcStorLocCode]" +
            " WHERE [V].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(moveDocEntry, cultureInfo) +
            " AND COALESCE([V].[SrcQualityStatusCode], '') <> COALESCE([V].[DestQualityStatusCode], '') ORDER BY [T].[CardCode], [V].[LineNum]";
        /// <summary>The serial numbers in stock on the logistic unit, with their batch key.</summary>
        public static string GetQueryGetSerialsByItri(int? luid, CultureInfo cultureInfo, DbTool dbTool) =>
            "SELECT [ItemTransactionalInfoKey] AS [ItriKey], [SerialNumber] FROM [TORDENIA_SERIAL_NUMBER] WHERE [InStock] = 'Y' AND [LogUnitIdentKey] = " +
            SqlCommandHelper.FormatAndEscapeColumnValue(luid, cultureInfo) + " ORDER BY [ItemTransactionalInfoKey], [SerialNumber]";

        public static string GetDefaultContactPerson(string cardCode, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryGetWarehouseCodeForItem(string itemCode, DbTool dbTool) => throw new NotImplementedException();

        public static string GetQueryGetPurchaseDeliveryDataFromINVD(int docEntry, int lineNum, CultureInfo cultureInfo) => throw new NotImplementedException();

        public static string GetQueryGetLocationsToReplenish() => throw new NotImplementedException();
        public static string GetQueryGetNotPickedReplenishOrders(string itemCode, string destinationCode, CultureInfo cultureInfo) => throw new NotImplementedException();
        public static string GetQueryInventoryForFEFOReplenishment(string replenishStorLocCode, string tordeniaWarehouseCode, string itemCode, Collection<string> qualityStatusCodes, string orderBy, int? itriKey, DbTool dbTool) => throw new NotImplementedException();

        public static string GetQueryGetDataFromView(int docEntry, string viewName, CultureInfo cultureInfo) => throw new NotImplementedException();
    }
}
