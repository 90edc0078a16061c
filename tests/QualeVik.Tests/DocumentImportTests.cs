/*
 * Runs the sales order, purchase order and incoming payment imports end to end against a new
 * SQLite company for each test. The constructor clears the sales order import's static caches,
 * runs the installer, then seeds partners, addresses, contacts, a shipping type, a payment term
 * and two items. Each test copies a template from the Imports folder into the input folder,
 * sometimes with text replaced, and calls the host's import with an extension code. It then checks
 * the printed per-file result and the rows written. Import captures console output by swapping
 * Console.Out for the call, and Rows flattens a query into one string that a test can compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Fensanix.Foundation;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing;
using Mono.Data.Sqlite;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>The sales order, purchase order and incoming payment imports, as the host calls them.</summary>
    public class DocumentImportTests
    {
        /// <summary>
        /// A field initialiser runs before the constructor body, so FENSANIX_DATA_DIR already
        /// points at this test's folder when RunInstaller and the host open the company.
        /// </summary>
        private readonly string m_db = NewDataDir();
        /// <summary>
        /// An "in" folder beside the company file, created in the constructor; Import hands it to
        /// the host as the folder to read.
        /// </summary>
        private readonly string m_in;

        public DocumentImportTests()
        {
            // The sales order import caches principals, shipping types, warehouses and contacts in static fields for the
            // life of the process; each test starts on a new company, so it starts with clean caches too.
            foreach (FieldInfo cache in typeof(SboSalesOrderInterface).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => f.Name.StartsWith("listOf")))
                cache.SetValue(null, null);
            // The seed rows below are written only after the installer has run on the new company,
            // so they go into the company it prepared.
            RunInstaller();
            // The folder is derived from the company file path, so each test's input stays apart
            // from every other test's.
            m_in = Path.Combine(Path.GetDirectoryName(m_db), "in");
            Directory.CreateDirectory(m_in);
            // P1 is the principal partner. C1 is the customer: its default ship-to MAIN has both
            // an S and a B address row. Ann and Bob are contacts of C1 and Cy is a contact of C2
            // only, which the unknown-contact test relies on. Items A and B default to warehouses
            // 01 and 02.
            Sql(m_db, "INSERT INTO [OCRD] ([CardCode], [CardName], [CntctPrsn], [ShipToDef], [U_TORDENIA_DR_MNGD_BP]) VALUES ('P1', 'Principal One', NULL, NULL, 'N'), ('C1', 'Customer One', 'Ann', 'MAIN', NULL);" +
                "INSERT INTO [CRD1] ([CardCode], [Address], [AdresType], [Street], [ZipCode], [City], [Country]) VALUES ('C1', 'MAIN', 'S', 'Main St 1', '1000', 'Brussels', 'BE'), ('C1', 'MAIN', 'B', 'Bill St 2', '1000', 'Brussels', 'BE');" +
                "INSERT INTO [OCPR] ([CntctCode], [CardCode], [Name]) VALUES (1, 'C1', 'Ann'), (2, 'C1', 'Bob'), (3, 'C2', 'Cy');" +
                "INSERT INTO [OSHP] ([TrnspCode], [TrnspName]) VALUES (3, 'DHL Express');" +
                "INSERT INTO [OCTG] ([GroupNum], [PymntGroup]) VALUES (5, '30 days');" +
                "INSERT INTO [OITM] ([ItemCode], [DfltWH]) VALUES ('A', '01'), ('B', '02');");
        }

        /// <summary>
        /// CallerFilePath fills test with the path of this source file, so templates are read from
        /// the Imports folder beside it whatever the working directory is.
        /// </summary>
        private static string Source(string name, [CallerFilePath] string test = null) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(test), "Imports", name));

        /// <summary>Writes the test file (with the given replacements) into the input folder.</summary>
        private void Input(string name, string source, params string[] replacements)
        {
            string text = Source(source);
            // Replacements come as old/new pairs, so the count must be even; each pair is applied
            // in turn, and a later pair sees the text the earlier ones produced.
            for (int i = 0; i < replacements.Length; i += 2)
                text = text.Replace(replacements[i], replacements[i + 1]);
            // The file name can differ from the template, so one template can give several inputs,
            // for example DLV_0.xml made from DLV_1.xml.
            File.WriteAllText(Path.Combine(m_in, name), text);
        }

        /// <summary>Runs the host's import on the input folder and returns what it printed.</summary>
        private string Import(string code)
        {
            var output = new StringWriter();
            // The previous writer is kept and restored in finally, so an import that throws does
            // not leave later output going into this StringWriter.
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The host gets the extension code and the input folder as its arguments. It
                // prints one "file: result" line per file and reports a file's error in that line
                // rather than throwing.
                Host.Program.Import(new[] { code, m_in });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>The rows of the query, each as its values joined with '|', the rows joined with ';'.</summary>
        private string Rows(string sql)
        {
            // Pooling=False makes the connection close for real at the end of the using block, so
            // no handle on the company file stays open between reads.
            using (var conn = new SqliteConnection($"Data Source={m_db};Version=3;Pooling=False"))
            {
                conn.Open();
                using (var cmd = new SqliteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = new List<string>();
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) is DateTime d ? d.ToString("yyyy-MM-dd") : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                    // A query with no rows gives an empty string, which looks the same as one row
                    // holding a single empty value.
                    return string.Join(";", rows);
                }
            }
        }

        [Fact]
        public void SalesOrderImportAddsOrderWithUserFieldsAddressesAndLinesWithBatch()
        {
            Input("DLV_1.xml", "DLV_1.xml");
            // Trim removes the trailing newline, so the last printed line has to end with the file
            // name and its result.
            Assert.EndsWith("DLV_1.xml: 1", Import("DRL_ISOR").Trim());
            // Some header values come from lookups against the seed rather than from the file.
            // CardCode C1 and contact code 2 (Bob) are found by lookup, shipping type 3 and
            // payment group 5 come from the seeded tables, and P1 and Principal One come from the
            // principal partner.
            Assert.Equal("1|C1|Shop One|SO-77|2025-03-10|3|2|Y|5|P1|Principal One|PO-9|CPO-1|8-12;13-17|8-12|13-17|t1|x3",
                Rows("SELECT [DocNum], [CardCode], [CardName], [NumAtCard], [DocDueDate], [TrnspCode], [CntctCode], [PartSupply], [GroupNum], [U_TORDENIA_DR_IMSC], [U_TORDENIA_DR_IMSN]," +
                    " [U_TORDENIA_DR_SAL_ORDR], [U_CUSTOMER_PO], [U_TORDENIA_DR_OPEN_HOURS], [U_TORDENIA_MOV_TIME01], [U_TORDENIA_MOV_TIME02], [U_TORDENIA_MOV_TXT01], [U_CUSTFLD3] FROM [ORDR]"));
            // The ship-to side holds the file's address and contact Bob. The bill-to side holds
            // Antwerp, Head Office and Cy, none of which is the partner's seeded B address, so
            // they come from the file.
            Assert.Equal("Quay 5|Ghent|9000|BE|Bob|Antwerp|Head Office|Cy", Rows("SELECT [StreetS], [CityS], [ZipCodeS], [CountryS], [ContactS], [CityB], [CardNameB], [ContactB] FROM [RDR12]"));
            // Line 0 takes the item's default warehouse; batch and expiry are kept in the WMS line fields.
            Assert.Equal("0|A|01|pc|2.5|4|LOT1|20260131|10|90|;1|B|05||1|0|||20||fragile",
                Rows("SELECT [LineNum], [ItemCode], [WhsCode], [unitMsr], [Quantity], [PriceBefDi], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [U_TORDENIA_DR_SAL_LINENUM], [U_TORDENIA_SHLF], [U_TORDENIA_DR_COMMENTS] FROM [RDR1] ORDER BY [LineNum]"));
            // Stored open, as the ERP stores a new order, so batch allocation finds it.
            Assert.Equal("O|O|2.5|2025-03-10;O|O|1|2025-03-10", Rows("SELECT [h].[DocStatus], [l].[LineStatus], [l].[OpenQty], [l].[ShipDate] FROM [RDR1] [l] INNER JOIN [ORDR] [h] ON [h].[DocEntry] = [l].[DocEntry] ORDER BY [l].[LineNum]"));
        }

        [Fact]
        public void UnknownContactFailsTheFileAndTheHostGoesOnWithTheNext()
        {
            Input("DLV_1.xml", "DLV_1.xml");
            // The second file switches the contact to Cy, who belongs to C2 only. Its customer
            // reference becomes SO-76, so any order it left behind would show up in the final
            // query.
            Input("DLV_0.xml", "DLV_1.xml", "<contactName>Bob", "<contactName>Cy", "SO-77", "SO-76");
            string output = Import("DRL_ISOR");
            // The failing file is reported in the output, and the host still goes on to the other
            // file.
            Assert.Contains("DLV_0.xml: error: Contact person Cy not found for business partner C1", output);
            Assert.Contains("DLV_1.xml: 1", output);
            // Only SO-77 is present, so the file with the unknown contact left no order header.
            Assert.Equal("SO-77", Rows("SELECT [NumAtCard] FROM [ORDR]"));
        }

        [Fact]
        public void UnknownTransportServiceStillImportsAndAnEmptyAddressTakesTheDefaultShipTo()
        {
            // The transport name no longer matches any shipping type, and the four ship-to address
            // elements are removed entirely.
            Input("DLV_2.xml", "DLV_1.xml", "dhl express", "Pigeon", "<street>Quay 5</street>", "", "<city>Ghent</city>", "", "<postcode>9000</postcode>", "", "<countryCode>BE</countryCode>", "");
            // The printed result is not checked here; only the stored order is.
            Import("DRL_ISOR");
            // The contact code found for the file's contact stays; name and contact name come from the partner.
            Assert.Equal("|2|Customer One|Main St 1|Brussels|1000|BE|Ann",
                Rows("SELECT [TrnspCode], [CntctCode], [CardName], [StreetS], [CityS], [ZipCodeS], [CountryS], [ContactS] FROM [ORDR] JOIN [RDR12] ON [RDR12].[DocEntry] = [ORDR].[DocEntry]"));
        }

        [Fact]
        public void PurchaseOrderImportAddsOneOrderWithTheAsnLines()
        {
            Input("ASN_1.xml", "ASN_1.xml");
            // The vendor V1 is not seeded as a partner, so CardCode below can only come from the
            // file.
            Assert.EndsWith("ASN_1.xml: 1", Import("DRL_IPOR").Trim());
            // The purchase order is stored with IsInterfaced set to Y.
            Assert.Equal("V1|ASN-5|2025-04-01|two pallets|Y", Rows("SELECT [CardCode], [NumAtCard], [DocDueDate], [Comments], [IsInterfaced] FROM [OPOR]"));
            // A warehouseCode before the sku is overwritten by the item's default warehouse.
            Assert.Equal("0|A|12.5|01|L9|20270101|1||;1|B|3|02|||2|SN1|SN1",
                Rows("SELECT [LineNum], [ItemCode], [Quantity], [WhsCode], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [U_TORDENIA_DR_SAL_LINENUM], [U_TORDENIA_DR_SENU], [U_TORDENIA_SENU] FROM [POR1] ORDER BY [LineNum]"));
        }

        [Fact]
        public void IncomingPaymentImportBooksOnePaymentPerLineSkippingHeaderAndClosingLine()
        {
            Input("bank.csv", "bank.csv");
            // The printed result is 0 even though two payments are booked below, so this number is
            // not a count of payments.
            Assert.EndsWith("bank.csv: 0", Import("DRL_IIPY").Trim());
            // C2 is not a seeded partner, so Customer Two comes from the CSV line. DocDate and
            // TransferDate both take the line's date, and the header and the closing Total line
            // book nothing.
            Assert.Equal("1|Customer|C1|Customer One|2025-02-03|EUR|2025-02-03|150.25|INV 1001;2|Customer|C2|Customer Two|2025-02-04|EUR|2025-02-04|80|INV 1002",
                Rows("SELECT [DocEntry], [DocType], [CardCode], [CardName], [DocDate], [DocCurrency], [TransferDate], [TransferSum], [TransferReference] FROM [ORCT] ORDER BY [DocEntry]"));
            // Each payment gets exactly one RCT2 row, with LineNum 0.
            Assert.Equal("1|0;2|0", Rows("SELECT [DocEntry], [LineNum] FROM [RCT2] ORDER BY [DocEntry]"));
        }

        [Fact]
        public void LastLineEndingInAnEmptyFieldWithoutANewlineIsBooked()
        {
            // The closing Total line and the final newline are replaced by ";". The file then ends
            // on a data line whose last field is empty and that has no line break after it.
            Input("bank.csv", "bank.csv", ";0\nTotal;;;;;;;230.25;EUR;;;;;;;;;;;;\n", ";");
            Assert.EndsWith("bank.csv: 0", Import("DRL_IIPY").Trim());
            Assert.Equal("2", Rows("SELECT COUNT(*) FROM [ORCT]"));
        }

        [Fact]
        public void PaymentLineWithAnotherColumnCountRejectsTheWholeFile()
        {
            // One extra field on the Customer Two line gives it 22 columns where the others have
            // 21.
            Input("bank.csv", "bank.csv", "Customer Two;1002;", "Customer Two;1002;extra;");
            // The extension is loaded and called directly because the host's Import prints errors
            // instead of throwing, and this test needs the exception itself.
            using (var conn = Host.Program.OpenConnection())
            {
                TordeniaExtension extension;
                var import = (ISboIncomingPaymentInterface)Host.Program.LoadExtension("DRL_IIPY", conn, out extension);
                Assert.Equal("Data line 3 has 22 columns while 21 expected",
                    Assert.Throws<InvalidDataException>(() => import.ImportIncomingPayment(Path.Combine(m_in, "bank.csv"), conn)).Message);
            }
            // The whole file is rejected: not even the well-formed first line left a payment
            // behind.
            Assert.Equal("0", Rows("SELECT COUNT(*) FROM [ORCT]"));
        }

        [Fact]
        public void MissingFileThrowsForEachImport()
        {
            // This path is never created, so each import is given a file that does not exist.
            string missing = Path.Combine(m_in, "none.xml");
            using (SboConnection conn = Host.Program.OpenConnection())
            {
                TordeniaExtension extension;
                // Assert.Throws requires this exact exception type, so each extension has to wrap
                // the missing-file case rather than let a file-system exception escape.
                Assert.Throws<FensanixException>(() => ((ISboSalesOrderInterface)Host.Program.LoadExtension("DRL_ISOR", conn, out extension)).ImportSalesOrder(missing, conn));
                Assert.Throws<FensanixException>(() => ((ISboPurchaseOrderInterface)Host.Program.LoadExtension("DRL_IPOR", conn, out extension)).ImportPurchaseOrder(missing, conn));
                Assert.Throws<FensanixException>(() => ((ISboIncomingPaymentInterface)Host.Program.LoadExtension("DRL_IIPY", conn, out extension)).ImportIncomingPayment(missing, conn));
            }
        }
    }
}
