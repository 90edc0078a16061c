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

        /// <summary>The vendor's "export the PGR at put-away" flag (U_TORDENIA_MOV_EPGR) of the purchase delivery.</summary>
        public static string GetQueryGetPurchaseDeliveryExportFlag(int docEntry, CultureInfo cultureInfo) =>
            "SELECT [c].[U_TORDENIA_MOV_EPGR] FROM [OPDN] [d] INNER JOIN [OCRD] [c] ON [c].[CardCode] = [d].[CardCode] WHERE [d].[DocEntry] = " +
            SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo);
        /// <summary>One row per line of the purchase delivery (one line when lineNum is given), with its header and the item's manufacturer.</summary>
        public static string GetQueryGetPurchaseDeliveryData(int deliveryDocEntry, int? lineNum, CultureInfo cultureInfo) =>
            "SELECT [d].[DocNum], [d].[NumAtCard], [d].[CardCode], [d].[DocDate], [d].[Comments], [l].[LineNum], [l].[ItemCode], [l].[Dscription], [l].[Quantity]," +
            " [l].[unitMsr], [l].[WhsCode], [l].[U_TORDENIA_QUAN], [l].[U_TORDENIA_BATC], [l].[U_TORDENIA_BAT2], [l].[U_TORDENIA_BBDT], [l].[U_TORDENIA_QYSC]," +
            " [l].[U_TORDENIA_DR_SAL_LINENUM], [m].[FirmName] FROM [OPDN] [d] INNER JOIN [PDN1] [l] ON [l].[DocEntry] = [d].[DocEntry]" +
            " LEFT JOIN [OITM] [i] ON [i].[ItemCode] = [l].[ItemCode] LEFT JOIN [OMRC] [m] ON [m].[FirmCode] = [i].[FirmCode]" +
            " WHERE [d].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(deliveryDocEntry, cultureInfo) +
            (lineNum == null ? "" : " AND [l].[LineNum] = " + SqlCommandHelper.FormatAndEscapeColumnValue(lineNum.Value, cultureInfo)) +
            " ORDER BY [l].[LineNum]";
        /// <summary>A row when the delivery's customer sends its DSP file after delivery (U_TORDENIA_MOV_SDSP); none otherwise.</summary>
        public static string CheckExportSalesDeliveryNoteNeeded(int docEntry, CultureInfo cultureInfo) =>
            "SELECT [d].[DocEntry] FROM [ODLN] [d] INNER JOIN [OCRD] [c] ON [c].[CardCode] = [d].[CardCode] WHERE [d].[DocEntry] = " +
            SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo) +
            " AND [c].[U_TORDENIA_MOV_SDSP] = " + SqlCommandHelper.FormatAndEscapeColumnValue("AFTER_DELIVERY", cultureInfo);
        /// <summary>The due date of the sales orders with this customer reference, the first order first.</summary>
        public static string GetQueryGetScheduledDate(string numAtCard, CultureInfo cultureInfo) =>
            "SELECT [DocDueDate] FROM [ORDR] WHERE [NumAtCard] = " + SqlCommandHelper.FormatAndEscapeColumnValue(numAtCard, cultureInfo) + " ORDER BY [DocEntry]";
        /// <summary>The number of logistic units the delivery's lines were shipped on (each line's U_TORDENIA_LUID list), as DestLogUnitIdentKey.</summary>
        public static string GetQueryGetNumberOfColli(int docEntry, CultureInfo cultureInfo) =>
            "SELECT COUNT(DISTINCT [u].[InternalKey]) AS [DestLogUnitIdentKey] FROM [TORDENIA_LUID] [u] INNER JOIN [DLN1] [l]" +
            " ON '|' || [l].[U_TORDENIA_LUID] || '|' LIKE '%|' || [u].[InternalKey] || '|%' WHERE [l].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo);
        /// <summary>The supplier's pallet ID of each of the logistic units.</summary>
        public static string GetLogUnitSupplierLogisticUnitID(IEnumerable<int> luids, CultureInfo cultureInfo) =>
            "SELECT [InternalKey], [SupplierLogisticUnitID] FROM [TORDENIA_LUID] WHERE [InternalKey] IN (" +
            SqlCommandHelper.FormatAndEscapeColumnValues(luids, cultureInfo) + ")";
        /// <summary>The delivery's customer name, ship-to address and shipping type name.</summary>
        public static string GetQueryGetSalesDeliveryHeaderData(int docEntry, CultureInfo cultureInfo) =>
            "SELECT [d].[CardName], [a].[StreetS], [a].[StreetNoS], [a].[ZipCodeS], [a].[CityS], [a].[CountryS], [s].[TrnspName] FROM [ODLN] [d]" +
            " LEFT JOIN [DLN12] [a] ON [a].[DocEntry] = [d].[DocEntry] LEFT JOIN [OSHP] [s] ON [s].[TrnspCode] = [d].[TrnspCode]" +
            " WHERE [d].[DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo);
        /// <summary>The initiator (principal): the business partner with this code, its name and its two flags.</summary>
        public static string GetQueryGetInitator(string initiatorCode, CultureInfo cultureInfo) =>
            "SELECT [CardCode], [CardName], [U_TORDENIA_DR_MNGD_BP], [U_TORDENIA_DR_SND_SOC] FROM [OCRD] WHERE [CardCode] = " +
            SqlCommandHelper.FormatAndEscapeColumnValue(initiatorCode, cultureInfo);
        /// <summary>The sales order line (BaseEntry, BaseLine) a delivery line was made from; no row when it was not made from an order.</summary>
        public static string GetQueryGetSalesOrderLineData(int docEntry, int lineNum, CultureInfo cultureInfo) =>
            "SELECT [BaseEntry], [BaseLine] FROM [DLN1] WHERE [DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo) +
            " AND [LineNum] = " + SqlCommandHelper.FormatAndEscapeColumnValue(lineNum, cultureInfo) + " AND [BaseType] = " + SqlCommandHelper.FormatAndEscapeColumnValue(17, cultureInfo);
        /// <summary>The delivery line (BaseEntry, BaseLine) an invoice line was made from; no row when it was not made from a delivery.</summary>
        public static string GetQueryGetSalesDeliveryLineData(int docEntry, int lineNum, CultureInfo cultureInfo) =>
            "SELECT [BaseEntry], [BaseLine] FROM [INV1] WHERE [DocEntry] = " + SqlCommandHelper.FormatAndEscapeColumnValue(docEntry, cultureInfo) +
            " AND [LineNum] = " + SqlCommandHelper.FormatAndEscapeColumnValue(lineNum, cultureInfo) + " AND [BaseType] = " + SqlCommandHelper.FormatAndEscapeColumnValue(15, cultureInfo);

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

        /// <summary>The business partner's name, default contact person and default ship-to address (one row; no row for an unknown partner).</summary>
        public static string GetDefaultContactPerson(string cardCode, CultureInfo cultureInfo) =>
            "SELECT [c].[CardName], [c].[CntctPrsn], [a].[Street], [a].[City], [a].[ZipCode], [a].[Country] FROM [OCRD] [c]" +
            " LEFT JOIN [CRD1] [a] ON [a].[CardCode] = [c].[CardCode] AND [a].[AdresType] = 'S' AND [a].[Address] = [c].[ShipToDef]" +
            " WHERE [c].[CardCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(cardCode, cultureInfo);
        /// <summary>The item's default warehouse (DfltWH); no row for an unknown item.</summary>
        public static string GetQueryGetWarehouseCodeForItem(string itemCode, DbTool dbTool) =>
            Fensanix.Sbo.Logex.Data.SboCommands.GetQueryGetWarehouseCodeForItem(itemCode, dbTool);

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
