// Stand-in of the maker's framework: loads the data object a document export takes from the document's tables, as the interface service does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;

namespace Fensanix.Sbo.Logex.Data.Providers
{
    /// <summary>
    /// Fills a document's data object: each member from the column of its name (or the ERP's name for it), every U_
    /// column into UserFields, the lines from the line table, ShipTo/BillTo from the address table (columns ending in
    /// S/B) with the payment terms and the contact person's name.
    /// </summary>
    public class DocumentLoader : SboProvider
    {
        /// <summary>Header, line and (for invoices and credit notes) address table of each data object.</summary>
        private static readonly Dictionary<Type, string[]> s_tables = new Dictionary<Type, string[]>
        {
            [typeof(SboPurchaseDeliveryData)] = new[] { "OPDN", "PDN1" },
            [typeof(SboSalesDeliveryData)] = new[] { "ODLN", "DLN1" },
            [typeof(SboSalesOrderData)] = new[] { "ORDR", "RDR1" },
            [typeof(SboSalesInvoiceData)] = new[] { "OINV", "INV1", "INV12" },
            [typeof(SboSalesCreditNoteData)] = new[] { "ORIN", "RIN1", "RIN12" },
            [typeof(SboSalesReturnData)] = new[] { "ORDN", "RDN1" },
        };

        /// <summary>Members whose column has another name.</summary>
        private static readonly Dictionary<string, string> s_columns = new Dictionary<string, string>
        {
            ["LineNr"] = "LineNum",
            ["ItemDescr"] = "Dscription",
            ["Uom"] = "unitMsr",
            ["FreeText"] = "FreeTxt",
            ["UnitPrice"] = "PriceBefDi",
            ["PriceBeforeDiscount"] = "PriceBefDi",
            ["UnitPriceWithDiscount"] = "Price",
            ["DiscPct"] = "DiscPrcnt",
            ["VatPct"] = "VatPrcnt",
            ["LineVat"] = "VatSum",
            ["FederalTaxID"] = "LicTradNum",
            ["PaymentGroup"] = "PymntGroup",
            ["PostalCode"] = "ZipCode",
            ["CountryCode"] = "Country",
        };

        public DocumentLoader(TordeniaDbConnection conn) : base(conn) { }

        /// <summary>The document's data object; null when there is no such document.</summary>
        public T Load<T>(int docEntry) where T : class, new()
        {
            string[] tables = s_tables[typeof(T)];
            string sql = $"SELECT [h].* FROM [{tables[0]}] [h] WHERE [h].[DocEntry] = @p0";
            if (tables.Length > 2)
                sql = $"SELECT [h].*, [a].*, [t].[PymntGroup], [p].[Name] AS [ContactName] FROM [{tables[0]}] [h]" +
                    $" LEFT JOIN [{tables[2]}] [a] ON [a].[DocEntry] = [h].[DocEntry] LEFT JOIN [OCTG] [t] ON [t].[GroupNum] = [h].[GroupNum]" +
                    " LEFT JOIN [OCPR] [p] ON [p].[CntctCode] = [h].[CntctCode] WHERE [h].[DocEntry] = @p0";
            var data = new T();
            using (ISboRecordset rs = Query(sql, docEntry))
            {
                if (rs.EoF)
                    return null;
                Fill(data, rs);
            }
            PropertyInfo lines = typeof(T).GetProperty("Lines");
            if (lines == null)
                return data;
            Type lineType = lines.PropertyType.GetGenericArguments()[0];
            using (ISboRecordset rs = Query($"SELECT * FROM [{tables[1]}] WHERE [DocEntry] = @p0 ORDER BY [LineNum]", docEntry))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    object line = Activator.CreateInstance(lineType);
                    Fill(line, rs);
                    // A delivery line's WMS details: one per logistic unit in its U_TORDENIA_LUID list.
                    if (line is SboSalesDeliveryLineData deliveryLine)
                        foreach (string luid in Convert.ToString(deliveryLine.UserFields["U_TORDENIA_LUID"]).Split('|').Where(l => l.Length > 0))
                            deliveryLine.Lines.Add(new TordeniaDocumentLineData { LUID = int.Parse(luid) });
                    ((IList)lines.GetValue(data)).Add(line);
                }
            }
            return data;
        }

        private static void Fill(object target, ISboRecordset rs, string suffix = "")
        {
            var fields = new HashSet<string>(Enumerable.Range(0, rs.FieldCount).Select(rs.GetFieldName), StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo p in target.GetType().GetProperties())
            {
                if (p.PropertyType == typeof(SboDocumentAddressData))
                {
                    Fill(p.GetValue(target), rs, p.Name == "ShipTo" ? "S" : "B");
                    continue;
                }
                Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (p.GetSetMethod() == null || !(type.IsPrimitive || type == typeof(string) || type == typeof(DateTime)))
                    continue;
                string column = s_columns.TryGetValue(p.Name, out string name) ? name : p.Name;
                if (fields.Contains(column + suffix))
                    column += suffix;
                if (fields.Contains(column))
                    p.SetValue(target, SboRecordsetWrapper.ConvertValue(rs[column], p.PropertyType));
            }
            var userFields = target.GetType().GetProperty("UserFields")?.GetValue(target) as IDictionary<string, object>;
            if (userFields != null)
                foreach (string field in fields.Where(f => f.StartsWith("U_", StringComparison.Ordinal)))
                    userFields[field] = rs[field];
        }
    }
}
