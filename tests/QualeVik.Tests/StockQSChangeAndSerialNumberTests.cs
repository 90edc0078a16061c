using System;
using System.IO;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>The quality-status change import DRL_ISQS and the serial numbers for a purchase delivery line, DRL_ISN.</summary>
    public class StockQSChangeAndSerialNumberTests
    {
        /// <summary>
        /// Format slots are {0} item, {1} quantity, {2} expiry as yyyyMMdd, {3} batch; every line
        /// asks to move RELEASED stock to BLOCKED with reason DM and an empty free text.
        /// </summary>
        private const string Line = "<stockUpdateLine><sku>{0}</sku><quantity>{1}</quantity><expiryDate>{2}</expiryDate><batch>{3}</batch>" +
            "<oldStatus>RELEASED</oldStatus><newStatus>BLOCKED</newStatus><reason><reasonCode>DM</reasonCode><reasonFreeText/></reason></stockUpdateLine>";

        private readonly string m_db = NewDataDir();
        /// <summary>
        /// Folder of the database file; in, archive and error all sit under it, and the config rows
        /// set in the constructor point the import there.
        /// </summary>
        private readonly string m_dir;

        /// <summary>
        /// Item A1 batch B1 in RELEASED on two pallets (5 + 3), item A2 batch B2 (3); serial item S1 received by
        /// purchase delivery 7 line 0 on pallet 12 (3 pieces of batch SB), and serial SN9 of S1 already in stock.
        /// </summary>
        public StockQSChangeAndSerialNumberTests()
        {
            RunInstaller();
            m_dir = Path.GetDirectoryName(m_db);
            Sql(m_db, $"UPDATE [TORDENIA_CONFIG] SET [ConfigValue] = '{m_dir}/archive' WHERE [Code] = 'IM_O_ACP';" +
                $"UPDATE [TORDENIA_CONFIG] SET [ConfigValue] = '{m_dir}/error' WHERE [Code] = 'IM_O_ECP';" +
                "INSERT INTO [OITM] ([ItemCode], [HasSerialNumber]) VALUES ('A1', 'N'), ('A2', 'N'), ('S1', 'Y');" +
                "INSERT INTO [TORDENIA_ITRI] VALUES (1, 'A1', 'B1', NULL, '2030-01-31'), (2, 'A2', 'B2', NULL, NULL), (3, 'S1', 'SB', NULL, NULL);" +
                "INSERT INTO [TORDENIA_INVE] ([ItemCode], [StorLocCode], [QualityStatusCode], [ItemTransactionalInfoKey], [LogUnitIdentKey], [Quantity], [Uom])" +
                " VALUES ('A1', 'L1', 'RELEASED', 1, 10, 5, 'PCS'), ('A1', 'L1', 'RELEASED', 1, 11, 3, 'PCS'), ('A2', 'L1', 'RELEASED', 2, NULL, 3, 'PCS')," +
                " ('S1', 'L1', 'RELEASED', 3, 12, 3, 'PCS');" +
                "INSERT INTO [TORDENIA_INVD] ([BaseType], [BaseEntry], [BaseLine], [ItemCode], [ItemTransactionalInfoKey], [LogUnitIdentKey], [StorLocCode], [Quantity], [QuantityPerUom])" +
                " VALUES ('20', 7, 0, 'S1', 3, 12, 'L1', 3, 1);" +
                "INSERT INTO [TORDENIA_SERIAL_NUMBER] ([SerialNumber], [ItemCode], [InStock]) VALUES ('SN9', 'S1', 'Y');");
            // QystFile writes into this folder, and File.WriteAllText fails if the folder does not
            // exist.
            Directory.CreateDirectory(Path.Combine(m_dir, "in"));
        }

        /// <summary>
        /// Captures everything the import writes to the console so tests can search its messages;
        /// the finally block restores the console even if the import throws.
        /// </summary>
        private static string Import(params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Host.Program.Import(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string QystFile(string name, params string[] lines)
        {
            string path = Path.Combine(m_dir, "in", name);
            // Wraps the given lines in a stockUpdate document with an empty header; the lines are
            // joined with no separator.
            File.WriteAllText(path, "<stockUpdate><stockUpdateHeader/><stockUpdateLineList>" + string.Join("", lines) + "</stockUpdateLineList></stockUpdate>");
            return path;
        }

        [Fact]
        public void QualityStatusFileBecomesOneMoveChangingTheStockAndIsArchived()
        {
            QystFile("QYST_1.xml", string.Format(Line, "A1", "8", "20300131", "B1"));

            // Asking for 8 of A1 matches the 5 + 3 on hand, so it must become a single move.
            Assert.Contains("move 1", Import("DRL_ISQS", Path.Combine(m_dir, "in")));

            Assert.Equal(1L, Sql(m_db, "SELECT COUNT(*) FROM [TORDENIA_MVHE]"));
            // One move line per log unit, each keeping its unit as both source and destination: 5
            // on unit 10 and 3 on unit 11, both BLOCKED with DM. The free text is empty, so
            // COALESCE adds nothing after DM.
            Assert.Equal("0 5.0 10 BLOCKED DM|1 3.0 11 BLOCKED DM", Sql(m_db, "SELECT group_concat([LineNum] || ' ' || [Quantity] || ' ' || [DestLogUnitIdentKey] || ' ' ||" +
                " [DestQualityStatusCode] || ' ' || [ReasonCode] || COALESCE([ReasonFreeText], ''), '|') FROM [TORDENIA_MVLI] WHERE [SrcLogUnitIdentKey] = [DestLogUnitIdentKey]"));
            Assert.Equal(8.0, Sql(m_db, "SELECT SUM([Quantity]) FROM [TORDENIA_INVE] WHERE [ItemCode] = 'A1' AND [QualityStatusCode] = 'BLOCKED' AND [StorLocCode] = 'L1'"));
            Assert.Equal(0L, Sql(m_db, "SELECT COUNT(*) FROM [TORDENIA_INVE] WHERE [ItemCode] = 'A1' AND [QualityStatusCode] = 'RELEASED'"));
            Assert.True(File.Exists(Path.Combine(m_dir, "archive", "QYST_1.xml")));
        }

        [Fact]
        public void QuantityNotMatchingTheStockRejectsTheWholeFile()
        {
            // The A1 line is valid; only the A2 line, asking for 2 of the 3 on hand, is wrong.
            QystFile("QYST_2.xml", string.Format(Line, "A1", "8", "20300131", "B1"), string.Format(Line, "A2", "2", "", "B2"));

            Assert.Contains("requested quantity 2 does not match inventory quantity 3", Import("DRL_ISQS", Path.Combine(m_dir, "in")));

            // Rejection is all-or-nothing, so the valid A1 line leaves no move header or line
            // either.
            Assert.Equal(0L, Sql(m_db, "SELECT (SELECT COUNT(*) FROM [TORDENIA_MVHE]) + (SELECT COUNT(*) FROM [TORDENIA_MVLI])"));
            Assert.Equal(0L, Sql(m_db, "SELECT COUNT(*) FROM [TORDENIA_INVE] WHERE [QualityStatusCode] <> 'RELEASED'"));
            Assert.True(File.Exists(Path.Combine(m_dir, "error", "QYST_2.xml")));
            Assert.False(File.Exists(Path.Combine(m_dir, "in", "QYST_2.xml")));
        }

        [Fact]
        public void LockedStockIsLeftOutSoAFileForAllOfItIsRejected()
        {
            // Locks 2 of the 3 pieces of A2 batch key 2 in RELEASED, leaving 3 - 2 = 1 that the
            // import can use.
            Sql(m_db, "INSERT INTO [TORDENIA_INLD] ([ItemCode], [Quantity], [ItemTransactionalInfoKey], [QualityStatusCode]) VALUES ('A2', 2, 2, 'RELEASED')");
            QystFile("QYST_3.xml", string.Format(Line, "A2", "3", "", "B2"));

            Assert.Contains("requested quantity 3 does not match inventory quantity 1", Import("DRL_ISQS", Path.Combine(m_dir, "in")));

            Assert.Equal(0L, Sql(m_db, "SELECT (SELECT COUNT(*) FROM [TORDENIA_MVHE]) + (SELECT COUNT(*) FROM [TORDENIA_INVE] WHERE [QualityStatusCode] <> 'RELEASED')"));
        }

        private string SerialImport(string csv)
        {
            string path = Path.Combine(m_dir, "serials.csv");
            // A null csv skips the write, so the missing-file case is tested; any earlier
            // serials.csv would still be there.
            if (csv != null)
                File.WriteAllText(path, csv);
            return Import("DRL_ISN", path, "20", "7", "0");
        }

        [Fact]
        public void SerialFileMatchingTheReceivedQuantityCreatesAndLinksTheSerials()
        {
            // Mixes comma lines, quoted semicolon lines, spaces around the batch and trailing
            // blank lines; three serials match the received 3.
            Assert.Contains("serials.csv: True", SerialImport("SN1,SB,i1,i2\n\"SN2\";\"SB\";\"\";\"\"\nSN3, SB ,x,y\n\n"));

            // The expected SN3 row shows " SB " was accepted as SB. Empty infos become NULL
            // through NULLIF, so SN2 prints no info part, and every serial carries batch key 3 and
            // InStock Y.
            Assert.Equal("SN1 3 i1 i2 Y|SN2 3 Y|SN3 3 x y Y", Sql(m_db, "SELECT group_concat([s].[SerialNumber] || ' ' || [s].[ItemTransactionalInfoKey] || ' ' ||" +
                " COALESCE(NULLIF([s].[Information1], '') || ' ' || [s].[Information2] || ' ', '') || [s].[InStock], '|') FROM [TORDENIA_SERIAL_NUMBER] [s]" +
                " INNER JOIN [TORDENIA_SERIAL_NUMBER_LINK] [l] ON [l].[SerialKey] = [s].[InternalKey] AND [l].[BaseType] = '20' AND [l].[BaseEntry] = 7 AND [l].[BaseLine] = 0"));
        }

        [Fact]
        public void QuotedFieldHoldingASeparatorKeepsItsFields()
        {
            // The last line has no final newline, and the quoted comma must stay inside
            // Information1.
            Assert.Contains("serials.csv: True", SerialImport("\"SN1\",\"SB\",\"Info, with comma\",\"x\"\nSN2,SB,,\nSN3,SB,,"));

            Assert.Equal("Info, with comma|x", Sql(m_db, "SELECT [Information1] || '|' || [Information2] FROM [TORDENIA_SERIAL_NUMBER] WHERE [SerialNumber] = 'SN1'"));
        }

        [Fact]
        public void SerialFileFailingACheckIsRefusedWithNothingWritten()
        {
            var cases = new[]
            {
                new[] { null, "serials.csv not found" },
                new[] { "SN1,SB,,\nSN2,SB,,", "quantity  '3' on purchase delivery for docentry 7, line 0 does not match the number of serial numbers '2'" },
                new[] { "SN1,SB,,\nSN2,sb,,\nSN3,SB,,", "batch 'SB' on purchase delivery for docentry 7, line 0 does not match the batch number 'sb'" },
                new[] { "SN1,SB,,\nSN2,SB,,\nSN1,SB,,", "serial number 'SN1' more than once" },
                new[] { "SN1,SB,,\nSN9,SB,,\nSN3,SB,,", "already in stock: SN9" },
            };
            foreach (string[] c in cases)
            {
                // Cases run on the same database one after another, so each one also shows the
                // earlier refusals wrote nothing.
                Assert.Contains(c[1], SerialImport(c[0]));
                // Only the seeded SN9 remains, and no links exist.
                Assert.Equal(1L, Sql(m_db, "SELECT COUNT(*) FROM [TORDENIA_SERIAL_NUMBER]"));
                Assert.Equal(0L, Sql(m_db, "SELECT COUNT(*) FROM [TORDENIA_SERIAL_NUMBER_LINK]"));
            }
        }
    }
}
