/*
 * Runs the add-on through Host.Program.Main, SboAddOn and the batch allocation form, then reads
 * the resulting rows back with SQL. NewCompany builds the master data that each allocation test
 * starts from. Batch and Order add stock and open sales-order lines to it. PressAllocate runs one
 * allocation in a fresh add-on session, and Lockings flattens the resulting TORDENIA_INLD rows
 * into one string to compare. Each test gets its own data directory from NewDataDir, so the only
 * state carried between steps is that database.
 */
using System;
using System.IO;
using System.Linq;
using Fensanix.Foundation.SboGui;
using Fensanix.Foundation.SboGui.Controls;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin.Forms;
using SAPbouiCOM;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>The add-on start, the batch allocation behind the form's button and the allocation rules.</summary>
    public class BatchAllocationTests
    {
        [Fact]
        public void AddOnStartStoresPermissionAddsMenuAndRefusesTheForm()
        {
            string db = NewDataDir();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Main writes to the console. The old writer is put back in finally, so a Main that
            // throws does not leave later tests writing into this buffer.
            Console.SetOut(output);
            try { Host.Program.Main(new[] { "addon", "menu", "TORDENIA_DR_BAAL" }); }
            finally { Console.SetOut(console); }

            // Carriage returns are removed so that the expected tree, indented two spaces per
            // level, matches under either newline convention.
            Assert.Contains("  TORDENIA_0031 \"WMS\"\n    TORDENIA_DR_BAAL \"Bravetor batch toewijzing\"", output.ToString().Replace("\r", ""));
            Assert.Contains("[Error] The form 'TORDENIA_MOV_01' cannot be opened: no licence", output.ToString());
            Assert.Equal("TORDENIA_MOV_01 ReadOnly TORDENIA_PR", Sql(db, "SELECT [FormType] || ' ' || [Options] || ' ' || [ParentCode] FROM [USER_PERMISSION] WHERE [Code] = 'TORDENIA_MOV_BAAL'"));

            var application = new Application();
            MenuItem root = application.Menus.Add("43520", "Modules", BoMenuType.mt_POPUP, 0);
            using (var addOn = new SboAddOn(Host.Program.ConnectionString, application))
            {
                var plugin = new TordeniaQualeVikAddOnPlugin(addOn);
                plugin.InitializePlugin();
                plugin.AddMenuItems(application, root, null);
                // There is no licence, so the plugin adds nothing under Modules and posts no
                // status-bar message, even though Main stored the permission row above.
                Assert.Equal(0, root.SubMenus.Count);
                Assert.Empty(addOn.StatusBarMessages);
            }
        }

        /// <summary>A company with warehouse 01 (WMS W1): locations L1-L3, lost-and-found LF, disallowed LX; item I1 with a shelf life of 30 days.</summary>
        private static string NewCompany()
        {
            string db = NewDataDir();
            RunInstaller();
            // W1 maps to SBO warehouse 01, which Order puts on every line. LF is the only
            // lost-and-found location and LX the only one with DisallowAllocation set.
            Sql(db, "INSERT INTO [TORDENIA_OSE] ([Code], [TordeniaWhsCode], [SboWhsCode], [IsLostAndFound], [DisallowAllocation]) VALUES ('W1', 'W1', '01', 'N', 'N')," +
                " ('L1', 'W1', NULL, 'N', 'N'), ('L2', 'W1', NULL, 'N', 'N'), ('L3', 'W1', NULL, 'N', 'N'), ('LF', 'W1', NULL, 'Y', 'N'), ('LX', 'W1', NULL, 'N', 'Y')");
            Sql(db, "INSERT INTO [OITM] ([ItemCode], [ShelfLife]) VALUES ('I1', 30), ('I2', 0)");
            // C0 has U_TORDENIA_MOV_ALLOWALL 'N' and gets no locking in the first test. C1 leaves
            // U_TORDENIA_DR_FBSE unset while C2 sets it to 'N', and the tests show C1 served from
            // one batch and C2 from several.
            Sql(db, "INSERT INTO [OCRD] ([CardCode], [CardName], [U_TORDENIA_MOV_ALLOWALL]) VALUES ('C1', 'One batch', 'Y'), ('C0', 'Not allowed', 'N')");
            Sql(db, "INSERT INTO [OCRD] ([CardCode], [CardName], [U_TORDENIA_MOV_ALLOWALL], [U_TORDENIA_DR_FBSE]) VALUES ('C2', 'Many batches', 'Y', 'N')");
            return db;
        }

        /// <summary>
        /// Every batch is of item I1, so an order line for I2 never finds stock. The status
        /// defaults to RELEASED.
        /// </summary>
        private static void Batch(string db, int key, string batch, string bestBefore, string location, double quantity, string status = "RELEASED") =>
            Sql(db, $"INSERT INTO [TORDENIA_ITRI] ([InternalKey], [ItemCode], [BatchNumber], [BestBeforeDate]) VALUES ({key}, 'I1', '{batch}', '{bestBefore} 00:00:00');" +
                $"INSERT INTO [TORDENIA_INVE] ([ItemCode], [StorLocCode], [QualityStatusCode], [ItemTransactionalInfoKey], [Quantity]) VALUES ('I1', '{location}', '{status}', {key}, {quantity})");

        private static void Order(string db, int docEntry, string cardCode, string itemCode, double openQuantity, string shipDate = "2030-01-01") =>
            Sql(db, $"INSERT INTO [ORDR] ([DocEntry], [CardCode], [DocStatus]) VALUES ({docEntry}, '{cardCode}', 'O');" +
                $"INSERT INTO [RDR1] ([DocEntry], [LineNum], [ItemCode], [LineStatus], [OpenQty], [WhsCode], [ShipDate]) VALUES ({docEntry}, 0, '{itemCode}', 'O', {openQuantity}, '01', '{shipDate} 00:00:00')");

        /// <summary>Opens the form behind the licence check, presses "Batch toewijzen" and gives the last status-bar message.</summary>
        private static string PressAllocate()
        {
            // A new Application per call makes each press a separate session, so repeated presses
            // test only what the database carries over.
            using (var addOn = new SboAddOn(Host.Program.ConnectionString, new Application()))
            {
                var form = new TordeniaBravetorBatchAllocationForm(addOn, null);
                form.Initialize();
                ((SboButton)form.Controls["TORDENIA_0001"]).PerformClick();
                return addOn.StatusBarMessages.Last().Text;
            }
        }

        /// <summary>The lockings in key order: "order batch quantity".</summary>
        private static string Lockings(string db) => Convert.ToString(Sql(db, "SELECT group_concat([x], ', ') FROM (SELECT [l].[BaseEntry] || ' ' || [i].[BatchNumber] || ' ' || [l].[Quantity] AS [x]" +
            " FROM [TORDENIA_INLD] [l] LEFT JOIN [TORDENIA_ITRI] [i] ON [i].[InternalKey] = [l].[ItemTransactionalInfoKey] ORDER BY [l].[InternalKey])"));

        [Fact]
        public void ButtonReservesOpenLineOnceAndIncreasesItsLockingLater()
        {
            string db = NewCompany();
            Batch(db, 1, "A", "2031-01-01", "L1", 30);
            Order(db, 1, "C1", "I1", 10);
            Order(db, 2, "C0", "I1", 10);

            Assert.Equal("De batches zijn toegewezen.", PressAllocate());
            Assert.Equal("1 A 10.0", Lockings(db));
            Assert.Equal("17 0 C1 RESERVED ItemQuantity W1 RELEASED Y", Sql(db, "SELECT [BaseType] || ' ' || [BaseLine] || ' ' || [CardCode] || ' ' || [InventoryLockStatusCode] || ' ' ||" +
                " [InventoryLockingLevel] || ' ' || [TordeniaWhsCode] || ' ' || [QualityStatusCode] || ' ' || [U_MOV_BySystem] FROM [TORDENIA_INLD]"));

            // The second press finds the line already covered and adds no second locking.
            PressAllocate();
            Assert.Equal("1 A 10.0", Lockings(db));

            Sql(db, "UPDATE [RDR1] SET [OpenQty] = 15 WHERE [DocEntry] = 1");
            // Raising the open quantity from 10 to 15 grows the existing locking to 15 instead of
            // adding a second locking of 5.
            PressAllocate();
            Assert.Equal("1 A 15.0", Lockings(db));
        }

        [Fact]
        public void OneBatchMustCoverTheLineAndLinesWithoutStockAreLeft()
        {
            string db = NewCompany();
            Batch(db, 1, "B", "2031-01-01", "L1", 20);
            Batch(db, 2, "A", "2031-06-01", "L2", 30);
            // Order 1 is for I2, which has no stock, so it is skipped without failing the run.
            Order(db, 1, "C1", "I2", 5, "2029-12-01");
            Order(db, 2, "C1", "I1", 25);
            Order(db, 3, "C1", "I1", 22, "2030-02-01");

            // Order 2 ships first and needs 25. B holds only 20, so all 25 come from A. Order 3
            // then needs 22, but A has 5 left and B has 20, so neither batch covers it alone and
            // it gets nothing.
            Assert.Equal("De batches zijn toegewezen.", PressAllocate());
            Assert.Equal("2 A 25.0", Lockings(db));
        }

        [Fact]
        public void ManyBatchesAreReservedFirstExpiredFirstFromAllowedStockOnly()
        {
            string db = NewCompany();
            Batch(db, 1, "A", "2030-06-01", "L1", 30);
            Batch(db, 2, "B", "2030-03-01", "L2", 20);
            Batch(db, 3, "C", "2030-02-01", "LF", 50);
            Batch(db, 4, "D", "2030-02-01", "LX", 50);
            // E expires first but stays unused: its date is 19 days after the 2030-01-01 ship
            // date, inside I1's shelf life of 30 days. C, D and F lie 31 days out and are kept out
            // only by LF, LX and the BLOCKED status.
            Batch(db, 5, "E", "2030-01-20", "L3", 50);
            Batch(db, 6, "F", "2030-02-01", "L3", 50, "BLOCKED");
            Order(db, 1, "C2", "I1", 45);

            PressAllocate();
            // The 45 are taken in expiry order: all 20 of B (2030-03-01), then 25 of A's 30
            // (2030-06-01).
            Assert.Equal("1 B 20.0, 1 A 25.0", Lockings(db));
        }
    }
}
