/*
 * Exports stock documents and sales returns through Host.Program.Export and checks the XML file
 * each one writes. The constructor gives every test a freshly installed database. Its IM_O_CP
 * setting points the exports at an out folder next to the database, and it also holds plants,
 * items, WMS warehouses and two batches. StockDocument or SalesReturn then adds document 1, and
 * Export runs one export code and loads the single file. Leaves and Lists flatten the XML into
 * pipe-joined strings for comparison. The out folder does not exist at first, so a failed export
 * shows up as the folder never being created.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>The goods issue, goods receipt, warehouse transfer and sales return exports, as the host calls them.</summary>
    public class DocEntryExportTests
    {
        /// <summary>
        /// This field is initialized before the constructor body runs, so RunInstaller and the SQL
        /// below work on this test's own data directory. xUnit builds a new instance for every
        /// test.
        /// </summary>
        private readonly string m_db = NewDataDir();
        private readonly string m_out;

        public DocEntryExportTests()
        {
            RunInstaller();
            m_out = Path.Combine(Path.GetDirectoryName(m_db), "out");
            // Items A and B belong to principals P1 and P2 and to plants 1 and 2. SBO warehouses
            // 01 and 02 map to WMS codes W1 and W2. LOT7 has an expiry date and LOT8 has none.
            Sql(m_db, $"UPDATE [TORDENIA_CONFIG] SET [ConfigValue] = '{m_out}' WHERE [Code] = 'IM_O_CP';" +
                "INSERT INTO [OMRC] VALUES (1, 'Plant A'), (2, 'Plant B');" +
                "INSERT INTO [OITM] ([ItemCode], [CardCode], [FirmCode]) VALUES ('A', 'P1', 1), ('B', 'P2', 2);" +
                "INSERT INTO [TORDENIA_OSE] (Code, TordeniaWhsCode, SboWhsCode) VALUES ('W1', 'W1', '01'), ('W2', 'W2', '02');" +
                "INSERT INTO [OBTN] ([AbsEntry], [DistNumber], [ExpDate]) VALUES (7, 'LOT7', '2026-05-31'), (8, 'LOT8', NULL);");
        }

        /// <summary>
        /// Document 1 with two lines: line 0 (item A of principal P1) split in two equal parts, line 1 (item B of P2) not split,
        /// without reason code and with two batches (only the first may be read, or the unsplit line would be added twice).
        /// </summary>
        private void StockDocument(string header, string lines, string objType)
        {
            // The three stock documents share one header and line layout, so the same rows serve
            // issue, receipt and transfer. Only objType ties the batch rows to the kind of
            // document.
            Sql(m_db, $"INSERT INTO [{header}] VALUES (1, 101, '2025-03-01');" +
                $"INSERT INTO [{lines}] ([DocEntry], [LineNum], [ItemCode], [Dscription], [Quantity], [unitMsr], [WhsCode], [U_TORDENIA_QUAN], [U_TORDENIA_BATC]," +
                " [U_TORDENIA_BBDT], [U_TORDENIA_QYSC], [U_TORDENIA_RSNC]) VALUES (1, 0, 'A', 'Apple', 5, 'pc', '01', '2|3', 'B1|B1', '20250101|20250101', 'OK|OK', 'DM')," +
                " (1, 1, 'B', 'Bean', 4, 'kg', '02', NULL, NULL, NULL, 'OK', NULL);" +
                $"INSERT INTO [DOCUMENT_LINE_BATCH] VALUES ('{objType}', 1, 1, 8), ('{objType}', 1, 1, 7);");
        }

        /// <summary>Exports document 1 through the extension and returns the root of the one file written, checking its name.</summary>
        private XElement Export(string code, string namePattern)
        {
            Assert.True(Host.Program.Export(new[] { code, "1" }));
            // Single fails if the export wrote more than one file.
            string file = Directory.GetFiles(m_out).Single();
            Assert.Matches(namePattern, Path.GetFileName(file));
            return XDocument.Load(file).Root;
        }

        /// <summary>The texts of the element's leaf elements, in document order.</summary>
        private static string Leaves(XElement element) => string.Join("|", element.Descendants().Where(e => !e.HasElements).Select(e => e.Value));

        /// <summary>
        /// Gives one string per stockUpdateList, and the tests show there is one list per
        /// principal.
        /// </summary>
        private static string[] Lists(XElement root) => root.Elements("stockUpdateList").Select(Leaves).ToArray();

        [Fact]
        public void GoodsIssueGivesOneListPerPrincipalWithMergedSplitsAndBatchFallback()
        {
            StockDocument("OIGE", "IGE1", "60");
            XElement root = Export("DRL_IPDI", @"^STU_StockTransacties_101_\d{16}\.XML$");
            Assert.Equal("stockUpdate", root.Name);
            // A's parts of 2 and 3 share batch, date and status, so they come out as one line of 5
            // with reason DM and type QN. B has no split fields, so it takes LOT7 and its date
            // 20260531 from the batch rows, and gets SD because no reason code is set.
            Assert.Equal(new[] { "P1|20250301|A|5|20250101|pc|B1|OK||DM|QN|W1||Plant A", "P2|20250301|B|4|20260531|kg|LOT7|OK||SD|QN|W2||Plant B" }, Lists(root));
        }

        [Fact]
        public void GoodsReceiptGivesNewStatusAndUpdateTypeQP()
        {
            StockDocument("OIGN", "IGN1", "59");
            XElement root = Export("DRL_IPDR", @"^STU_StockTransacties_101_\d{16}\.XML$");
            Assert.Equal("stockUpdate", root.Name);
            // Compared with the issue, OK fills the new-status slot instead of the old one, and
            // the update type becomes QP.
            Assert.Equal(new[] { "P1|20250301|A|5|20250101|pc|B1||OK|DM|QP|W1||Plant A", "P2|20250301|B|4|20260531|kg|LOT7||OK|SD|QP|W2||Plant B" }, Lists(root));
        }

        [Fact]
        public void WarehouseTransferGivesEachLineItsWmsWarehouses()
        {
            StockDocument("OWTR", "WTR1", "67");
            // Only the from-warehouse changes. Each list then shows W2 from FromWhsCod before the
            // line warehouse (W1 for A, W2 for B), with both statuses filled and no update type.
            Sql(m_db, "UPDATE [WTR1] SET [FromWhsCod] = '02'");
            XElement root = Export("DRL_WHST", @"^STU_Magazijnverplaatsing_101_\d{16}\.XML$");
            Assert.Equal("stockUpdate", root.Name);
            Assert.Equal(new[] { "P1|20250301|A|5|20250101|pc|B1|OK|OK|DM||W2|W1|Plant A", "P2|20250301|B|4|20260531|kg|LOT7|OK|OK|SD||W2|W2|Plant B" }, Lists(root));
        }

        /// <summary>
        /// Items A and C of P1, both "Apple": a split quantity with one batch and date for the line and a repeated status; a split
        /// into two batches with one date and one status; and the same split batch and date for C and for A.
        /// </summary>
        [Theory]
        [InlineData("OIGE", "IGE1", "DRL_IPDI")]
        [InlineData("OIGN", "IGN1", "DRL_IPDR")]
        [InlineData("OWTR", "WTR1", "DRL_WHST")]
        public void SplitFieldsWithOneValueOrARepeatedKeyGiveEachPartOnce(string header, string lines, string code)
        {
            Sql(m_db, "INSERT INTO [OITM] ([ItemCode], [CardCode], [FirmCode]) VALUES ('C', 'P1', 1);" + $"INSERT INTO [{header}] VALUES (1, 101, '2025-03-01');" +
                $"INSERT INTO [{lines}] ([DocEntry], [LineNum], [ItemCode], [Dscription], [Quantity], [unitMsr], [WhsCode], [U_TORDENIA_QUAN], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [U_TORDENIA_QYSC])" +
                " VALUES (1, 0, 'A', 'Apple', 4, 'pc', '01', '1|3', NULL, NULL, 'OK|OK'), (1, 1, 'A', 'Apple', 2, 'pc', '01', '1.5|0.5', 'X1|X2', '20250101', 'OK')," +
                " (1, 2, 'C', 'Apple', 3, 'pc', '01', '1|2', 'X1|X1', '20250102|20250102', 'OK|OK'), (1, 3, 'A', 'Apple', 3, 'pc', '01', '1|2', 'X1|X1', '20250102|20250102', 'OK|OK')");
            XElement root = Export(code, "^STU_");
            Assert.Equal(new[] { "A|0.5|X2|", "A|1.5|X1|", "A|3|X1|20250102", "A|4||", "C|3|X1|20250102" }, root.Descendants("stockUpdateLine")
                .Select(l => string.Join("|", new[] { "sku", "quantity", "batch", "expiryDate" }.Select(e => l.Element(e).Value))).OrderBy(v => v, System.StringComparer.Ordinal));
            // The issue fills oldStatus and the receipt fills newStatus, so joining the two checks
            // that the status reached every line whatever the export code.
            Assert.All(root.Descendants("stockUpdateLine"), l => Assert.StartsWith("OK", l.Element("oldStatus").Value + l.Element("newStatus").Value));
        }

        [Fact]
        public void UnknownDocumentExportsNothing()
        {
            // Document 9 does not exist, so each code returns false and writes nothing; the out
            // folder never appears.
            foreach (string code in new[] { "DRL_IPDI", "DRL_IPDR", "DRL_WHST" })
                Assert.False(Host.Program.Export(new[] { code, "9" }));
            Assert.False(Directory.Exists(m_out));
        }

        /// <summary>Return 1 of customer C1 for principal P1; line 0 split in two equal parts, line 1 not split.</summary>
        private void SalesReturn()
        {
            Sql(m_db, "INSERT INTO [ORDN] ([DocEntry], [DocNum], [CardCode], [NumAtCard], [DocDate], [DocDueDate], [Comments], [DiscSum], [VatSum], [DocTotal]," +
                " [U_TORDENIA_DR_IMSC], [U_TORDENIA_MOV_TRAC], [U_TORDENIA_MOV_TXT05]) VALUES (1, 404, 'C1', 'R-9', '2025-03-04', '2025-03-05', 'back', 5, 21, 121, 'P1', 'TR1', 't5');" +
                "INSERT INTO [RDN1] ([DocEntry], [LineNum], [ItemCode], [Dscription], [Quantity], [unitMsr], [PriceBefDi], [DiscPrcnt], [Price], [LineTotal], [VatPrcnt], [VatSum]," +
                " [U_TORDENIA_QUAN], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [U_TORDENIA_QYSC], [U_TORDENIA_DR_SAL_LINENUM], [U_TORDENIA_DR_BAT_LINENUM])" +
                " VALUES (1, 0, 'A', 'Apple', 5, 'pc', 20, 10, 18, 90, 21, 18.9, '2|3', 'B1|B1', '20250101|20250101', 'OK|OK', 1, 2)," +
                " (1, 1, 'B', 'Bean', 4, 'kg', 10, 0, 10, 40, 21, 8.4, NULL, NULL, NULL, 'OK', 2, NULL);");
        }

        [Fact]
        public void PricedSalesReturnGivesTotalsAndMergedLines()
        {
            SalesReturn();
            XElement root = Export("DRL_ISRT", @"^ROC_RETURN_404_\d{16}\.XML$");
            Assert.Equal("SalesOrderConfirmation", root.Name);
            // The 100 is DocTotal 121 less VatSum 21; the other header fields are copied as they
            // are.
            Assert.Equal("R-9|P1|20250305|C1|404|20250304|100|5|21|121|back", Leaves(root.Element("SalesOrderHeader")));
            Assert.Equal(new[] { "1|2|A|pc|5|B1|20250101|20|10|18|90|21|18.9|Apple", "2||B|kg|4|||10|0|10|40|21|8.4|Bean" },
                root.Element("SalesOrderLineList").Elements("SalesOrderLine").Select(Leaves));
        }

        [Fact]
        public void DespatchSalesReturnGivesTrackingTextsAndLines()
        {
            SalesReturn();
            XElement root = Export("DRL_ISR2", @"^DSP_RETURN_404_\d{16}\.XML$");
            Assert.Equal("despatchConfirmation", root.Name);
            // TR1 and t5 go into the tracking slot and the fifth text slot; the slots between them
            // stay empty.
            Assert.Equal("R-9|P1|20250305|C1|404|20250304|back|TR1|||||t5|||||", Leaves(root.Element("despatchHeader")));
            Assert.Equal(new[] { "1|2|A|pc|5|B1|20250101|Apple", "2|0|B|kg|4|||Bean" },
                root.Element("despatchLineList").Elements("despatchLine").Select(Leaves));
        }
    }
}
