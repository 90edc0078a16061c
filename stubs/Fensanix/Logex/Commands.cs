// Stand-in of the maker's framework: its error messages, SQL text helpers and the query builders the code calls by full name.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.Diagnostics;

namespace Fensanix.Foundation.Data.SqlClient
{
    public static class SqlCommandHelper
    {
        public static string EscapeTableName(string tableName) => "[" + tableName.Replace("]", "]]") + "]";

        public static string EscapeColumnName(string columnName) => "[" + columnName.Replace("]", "]]") + "]";

        public static string EscapeTableColumnName(string tableName, string columnName) => EscapeTableName(tableName) + "." + EscapeColumnName(columnName);

        /// <summary>The value as an SQL literal: NULL, a number, or quoted text with its quotes doubled.</summary>
        public static string FormatAndEscapeColumnValue(object value, CultureInfo cultureInfo)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case bool b:
                    return b ? "'Y'" : "'N'";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case IFormattable f when value.GetType().IsPrimitive || value is decimal:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
        }

        /// <summary>A comma-separated list of literals, for an IN (...) clause.</summary>
        public static string FormatAndEscapeColumnValues(IEnumerable values, CultureInfo cultureInfo) =>
            string.Join(", ", values.Cast<object>().Select(v => FormatAndEscapeColumnValue(v, cultureInfo)));
    }
}

namespace Fensanix.Foundation.Utilities
{
    public static class StringHelper
    {
        /// <summary>The text with every character that a file name cannot hold replaced by an underscore.</summary>
        public static string MakeValidFileName(this string name) =>
            new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' || c == ':' ? '_' : c).ToArray());
    }
}

namespace Fensanix.Sbo.Logex.Data
{
    /// <summary>The framework's error messages; each is logged and returned for the exception that carries it.</summary>
    public static class FensanixErrors
    {
        private static string Log(ILog log, string message)
        {
            log?.Error(message);
            return message;
        }

        public static string FileNotFound(ILog log, string filePath) => Log(log, $"File {filePath} not found");
        public static string ContactPersonNotFound(ILog log, string contactName, string cardCode) => Log(log, $"Contact person {contactName} not found for business partner {cardCode}");
        public static string ItemNotFoundWithCode(ILog log, string itemCode) => Log(log, $"Item {itemCode} not found");
        public static string ItemDoesNotSupportSerialNumbers(ILog log, string itemCode) => Log(log, $"Item {itemCode} does not support serial numbers");
        public static string SerialNumberAlreadyInStock(ILog log, string itemCode, IEnumerable serialNumbers) =>
            Log(log, $"Serial numbers already in stock: {string.Join(", ", serialNumbers.Cast<object>())}");
        public static string FreeStockForPickListReturnsMoreThanOneRow(ILog log, string itemCode, string qualityStatusCode) =>
            Log(log, $"Free stock of item {itemCode} with quality status {qualityStatusCode} gives more than one row");
        public static string FreeStockByLUIDForPickListReturnsMoreThanOneRow(ILog log, string itemCode, string qualityStatusCode, int? itemTransactionalInfoKey, int? luid) =>
            Log(log, $"Free stock of item {itemCode} with quality status {qualityStatusCode}, batch key {itemTransactionalInfoKey} and logistic unit {luid} gives more than one row");
    }

    /// <summary>The framework's own query builders that the code calls by their full name.</summary>
    public static class SboCommands
    {
        public static string GetQueryGetShippingType(string shippingTypeName, CultureInfo cultureInfo) =>
            "SELECT [TrnspCode], [TrnspName] FROM [OSHP]" +
            (shippingTypeName == null ? "" : " WHERE [TrnspName] = " + SqlCommandHelper.FormatAndEscapeColumnValue(shippingTypeName, cultureInfo));

        public static string GetQueryGetWarehouseCodeForItem(string itemCode, DbTool dbTool) =>
            "SELECT [DfltWH] FROM [OITM] WHERE [ItemCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, CultureInfo.InvariantCulture);

        public static string GetQueryGetContactPerson(string contactName, string cardCode, CultureInfo cultureInfo) =>
            "SELECT [CntctCode] FROM [OCPR] WHERE [Name] = " + SqlCommandHelper.FormatAndEscapeColumnValue(contactName, cultureInfo) +
            " AND [CardCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(cardCode, cultureInfo);

        /// <summary>The items on a logistic unit (SSCC), with their batch; item and batch filter when given.</summary>
        public static string GetProductOnSSCC(string itemCode, string batchNumber, int? luid, DbTool dbTool) =>
            "SELECT [v].[ItemCode], [i].[BatchNumber], [v].[QualityStatusCode], [v].[Quantity] FROM [TORDENIA_INVE] [v]" +
            " LEFT JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [v].[ItemTransactionalInfoKey]" +
            " WHERE [v].[LogUnitIdentKey] = " + SqlCommandHelper.FormatAndEscapeColumnValue(luid, CultureInfo.InvariantCulture) +
            (itemCode == null ? "" : " AND [v].[ItemCode] = " + SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, CultureInfo.InvariantCulture)) +
            (batchNumber == null ? "" : " AND [i].[BatchNumber] = " + SqlCommandHelper.FormatAndEscapeColumnValue(batchNumber, CultureInfo.InvariantCulture)) +
            " ORDER BY [v].[InternalKey]";
    }
}
