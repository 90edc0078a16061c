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

        /// <summary>The goods issue's lines (see GetQueryGetStockDocumentData), each with the WMS warehouse of its warehouse.</summary>
        public static string GetQueryGetGoodsIssueData(int docEntry, CultureInfo cultureInfo) =>
            GetQueryGetStockDocumentData("OIGE", "IGE1", "60", "[h].[DocDate], " + TordeniaWhsCodeOf("WhsCode") + " AS [TordeniaWhsCode]", docEntry, cultureInfo);

        /// <summary>The goods receipt's lines (see GetQueryGetStockDocumentData), each with the WMS warehouse of its warehouse.</summary>
        public static string GetQueryGetGoodsReceiptData(int docEntry, CultureInfo cultureInfo) =>
            GetQueryGetStockDocumentData("OIGN", "IGN1", "59", "[h].[DocDate], " + TordeniaWhsCodeOf("WhsCode") + " AS [TordeniaWhsCode]", docEntry, cultureInfo);

        /// <summary>The transfer's lines (see GetQueryGetStockDocumentData), with the WMS warehouses it moves from and to in the named columns.</summary>
        public static string GetQueryGetWhsTransferData(int docEntry, string fromWhsColumn, string toWhsColumn, CultureInfo cultureInfo) =>
            GetQueryGetStockDocumentData("OWTR", "WTR1", "67", "[h].[DocDueDate], " + TordeniaWhsCodeOf("FromWhsCod") + " AS " + SqlCommandHelper.EscapeColumnName(fromWhsColumn) +
                ", " + TordeniaWhsCodeOf("WhsCode") + " AS " + SqlCommandHelper.EscapeColumnName(toWhsColumn), docEntry, cultureInfo);

        /// <summary>
        /// One row per line of a stock document in line order: DocNum and the given columns, the principal (the item's CardCode), the
        /// line and its WMS fields, the maker's FirmName and one batch of the line (the first; DistNumber and ExpDate, null without one).
        /// </summary>
        private static string GetQueryGetStockDocumentData(string headerTable, string lineTable, string objType, string columns, int docEntry, CultureInfo cultureInfo) =>
            "SELECT [h].[DocNum], " + columns + ", [i].[CardCode], [l].[LineNum], [l].[ItemCode], [l].[Dscription], [l].[Quantity], [l].[unitMsr]," +
            " [b].[DistNumber], [b].[ExpDate], [l].[U_TORDENIA_QUAN], [l].[U_TORDENIA_BATC], [l].[U_TORDENIA_BBDT], [l].[U_TORDENIA_QYSC], [l].[U_TORDENIA_RSNC], [m].[FirmName]" +
            " FROM " + SqlCommandHelper.EscapeTableName(headerTable) + " [h] INNER JOIN " + SqlCommandHelper.EscapeTableName(lineTable) + " [l] ON [l].[DocEntry] = [h].[DocEntry]" +
            " LEFT JOIN [OITM] [i] ON [i].[ItemCode] = [l].[ItemCode] LEFT JOIN [OMRC] [m] ON [m].[FirmCode] = [i].[FirmCode]" +
            " LEFT JOIN [OBTN] [b] ON [b].[AbsEntry] = (SELECT MIN([x].[AbsEntry]) FROM [DOCUMENT_LINE_BATCH] [x] WHERE [x].[ObjType] = " + SqlCommandHelper.FormatAndEscapeColumnValue(objType, cultureInfo) +
            " AND [x].[DocEntry] = [l].[DocEntry] AND [x].[LineNum] = [l].[LineNum])" +
            " WHERE [h].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo) + " ORDER BY [l].[LineNum]";

        /// <summary>The WMS warehouse that stands for the ERP warehouse in the line's column.</summary>
        private static string TordeniaWhsCodeOf(string lineColumn) =>
            "(SELECT MIN([w].[TordeniaWhsCode]) FROM [TORDENIA_OSE] [w] WHERE [w].[SboWhsCode] = [l]." + SqlCommandHelper.EscapeColumnName(lineColumn) + ")";

        /// <summary>One row per line of the sales return in line order, the return's own columns repeated on each.</summary>
        public static string GetQueryGetSalesReturnData(int docEntry, CultureInfo cultureInfo) =>
            "SELECT [h].[DocNum], [h].[NumAtCard], [h].[U_TORDENIA_DR_IMSC], [h].[CardCode], [h].[DocDueDate], [h].[DocDate], [h].[Comments], [h].[DiscSum], [h].[VatSum], [h].[DocTotal]," +
            " [h].[U_TORDENIA_MOV_TRAC], [h].[U_TORDENIA_MOV_TXT01], [h].[U_TORDENIA_MOV_TXT02], [h].[U_TORDENIA_MOV_TXT03], [h].[U_TORDENIA_MOV_TXT04], [h].[U_TORDENIA_MOV_TXT05]," +
            " [h].[U_TORDENIA_MOV_TXT06], [h].[U_TORDENIA_MOV_TXT07], [h].[U_TORDENIA_MOV_TXT08], [h].[U_TORDENIA_MOV_TXT09], [h].[U_TORDENIA_MOV_TXT10]," +
            " [l].[LineNum], [l].[ItemCode], [l].[Dscription], [l].[Quantity], [l].[unitMsr], [l].[PriceBefDi], [l].[DiscPrcnt], [l].[Price], [l].[LineTotal], [l].[VatPrcnt], [l].[VatSum] AS [LineVat]," +
            " [l].[U_TORDENIA_QUAN], [l].[U_TORDENIA_BATC], [l].[U_TORDENIA_BBDT], [l].[U_TORDENIA_QYSC], [l].[U_TORDENIA_DR_SAL_LINENUM], [l].[U_TORDENIA_DR_BAT_LINENUM]" +
            " FROM [ORDN] [h] INNER JOIN [RDN1] [l] ON [l].[DocEntry] = [h].[DocEntry] WHERE [h].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo) + " ORDER BY [l].[LineNum]";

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
