/*
 * Runs the replenishment generator through Host.Program.Replenish on a seeded warehouse and checks
 * the move orders it writes into TORDENIA_MOHE and TORDENIA_MOLI. Company builds a new company
 * holding item A1, pick locations with min/max levels, and stock of batches with different expiry
 * and quality status. Lines flattens every move order line, in DocEntry and LineNum order, into
 * "entry:header status + line status:quantity:batch key:from>to". The tests rerun the generator
 * after changing levels, stock or parameters to show how open orders are extended, cut back or
 * closed.
 */
using System.Linq;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>The replenishment generator MOV_RPGE run as the host runs it.</summary>
    public class ReplenishmentTests
    {
        /// <summary>
        /// Item A1 in warehouse W1: PICK1 (min 10, max 20) holds 3 of the oldest batch, PICK2 (min 5) holds 5. Elsewhere:
        /// the oldest batch BLOCKED on BULK3, the earliest-expiring RELEASED batch on BULK2, a later one on BULK1.
        /// </summary>
        private static string Company()
        {
            string db = NewDataDir();
            RunInstaller();
            // Key 3 (OLD) expires first but is held only as BLOCKED on BULK3 and on PICK1 itself.
            // The earliest usable source is therefore key 2 (EARLY) on BULK2, with key 1 (LATE) on
            // BULK1 after it.
            Sql(db, "INSERT INTO [OITM] ([ItemCode], [ItemName], [InventoryUom]) VALUES ('A1', 'Apple juice', 'PCS');" +
                "INSERT INTO [TORDENIA_OSE] (Code, TordeniaWhsCode, SboWhsCode) VALUES ('W1', 'W1', '01'), ('PICK1', 'W1', NULL), ('PICK2', 'W1', NULL), ('BULK1', 'W1', NULL), ('BULK2', 'W1', NULL), ('BULK3', 'W1', NULL);" +
                "INSERT INTO [TORDENIA_ITRI] VALUES (1, 'A1', 'LATE', NULL, '2031-01-01'), (2, 'A1', 'EARLY', NULL, '2030-01-01'), (3, 'A1', 'OLD', NULL, '2029-01-01');" +
                "INSERT INTO [TORDENIA_LOCATION_ITEM] VALUES ('PICK1', 'A1', 10, 20, 5), ('PICK2', 'A1', 5, 20, 5);" +
                "INSERT INTO [TORDENIA_INVE] ([ItemCode], [StorLocCode], [QualityStatusCode], [ItemTransactionalInfoKey], [Quantity]) VALUES" +
                " ('A1', 'PICK1', 'RELEASED', 3, 3), ('A1', 'PICK2', 'RELEASED', 1, 5), ('A1', 'BULK3', 'BLOCKED', 3, 500)," +
                " ('A1', 'BULK2', 'RELEASED', 2, 100), ('A1', 'BULK1', 'RELEASED', 1, 100)");
            return db;
        }

        /// <summary>
        /// The subquery sorts the lines before group_concat joins them with spaces.
        /// </summary>
        private static string Lines(string db) =>
            (string)Sql(db, "SELECT group_concat([l].[DocEntry] || ':' || [h].[MoveOrderStatus] || [l].[MoveOrderLineStatus] || ':' || [l].[Quantity] || ':' ||" +
                " [l].[ItemTransactionalInfoKey] || ':' || [l].[SourceStorageLocationCode] || '>' || [l].[DestinationStorageLocationCode], ' ')" +
                " FROM (SELECT * FROM [TORDENIA_MOLI] ORDER BY [DocEntry], [LineNum]) [l] INNER JOIN [TORDENIA_MOHE] [h] ON [h].[DocEntry] = [l].[DocEntry]");

        [Fact]
        public void OneOrderFromEarliestExpiringReleasedStockOutsideTheLocation()
        {
            string db = Company();

            Host.Program.Replenish(new string[0]);

            // PICK1 holds 3, below its minimum of 10, so it is filled to its maximum of 20 with 17
            // from BULK2. PICK2 holds 5, equal to its minimum of 5, and gets no order.
            Assert.Equal("1:NN:17.0:2:BULK2>PICK1", Lines(db));
            // The header has status N, type MoveOrderStorageLocationReplenish and priority 50, and
            // runs from W1 to W1.
            Assert.Equal("N|MoveOrderStorageLocationReplenish|50|W1|W1", Sql(db, "SELECT [MoveOrderStatus] || '|' || [MoveOrderType] || '|' || [Priority] || '|' ||" +
                " [FromTordeniaWhsCode] || '|' || [ToTordeniaWhsCode] FROM [TORDENIA_MOHE]"));
        }

        [Fact]
        public void RerunExtendsTheOpenOrderClosesVoidOnesAndCloseOpenFirstStartsAnew()
        {
            string db = Company();
            Host.Program.Replenish(new string[0]);
            // With min 40 and max 50, PICK1 now needs 50 - 3 = 47. Order 9 is an extra open
            // replenish order with no lines.
            Sql(db, "UPDATE [TORDENIA_LOCATION_ITEM] SET [MinQuantity] = 40, [MaxQuantity] = 50 WHERE [StorLocCode] = 'PICK1';" +
                "INSERT INTO [TORDENIA_MOHE] ([DocEntry], [MoveOrderStatus], [MoveOrderType]) VALUES (9, 'N', 'MoveOrderStorageLocationReplenish')");

            Host.Program.Replenish(new string[0]);

            // The open order 1 is extended in place to 47 instead of a second order being made.
            Assert.Equal("1:NN:47.0:2:BULK2>PICK1", Lines(db));
            // The line-less order 9 is closed.
            Assert.Equal("C", Sql(db, "SELECT [MoveOrderStatus] FROM [TORDENIA_MOHE] WHERE [DocEntry] = 9"));

            // With MOV_RGCO set to True, open orders are closed first and a new one is created.
            Sql(db, "UPDATE [TORDENIA_EXTENSION_PARAMETER] SET [DefaultValue] = 'True' WHERE [Code] = 'MOV_RPGE.MOV_RGCO'");
            Host.Program.Replenish(new[] { "PICK1" });

            // Order 1 and its line are closed (CC); the new order gets DocEntry 10, one past 9.
            Assert.Equal("1:CC:47.0:2:BULK2>PICK1 10:NN:47.0:2:BULK2>PICK1", Lines(db));
        }

        [Fact]
        public void StockTakenEarlierInTheRunOrKeptByACutBackLineIsNotClaimedAgain()
        {
            string db = Company();
            // PICK1 (its own 3 now of the later batch) takes all 17 of the earliest batch on BULK2; PICK2 (2 of min 5) gets the later batch.
            Sql(db, "UPDATE [TORDENIA_INVE] SET [Quantity] = 17 WHERE [StorLocCode] = 'BULK2'; UPDATE [TORDENIA_INVE] SET [Quantity] = 2 WHERE [StorLocCode] = 'PICK2';" +
                "UPDATE [TORDENIA_INVE] SET [ItemTransactionalInfoKey] = 1 WHERE [StorLocCode] = 'PICK1'");
            Host.Program.Replenish(new string[0]);
            // The 17 that PICK1 claimed earlier in the same run are counted, so PICK2's 20 - 2 =
            // 18 comes from BULK1.
            Assert.Equal("1:NN:17.0:2:BULK2>PICK1 2:NN:18.0:1:BULK1>PICK2", Lines(db));

            // BULK2 now holds 10: PICK1's open line is cut back to them, so a new order of PICK2 finds none there.
            Sql(db, "DELETE FROM [TORDENIA_MOLI] WHERE [DocEntry] = 2; DELETE FROM [TORDENIA_MOHE] WHERE [DocEntry] = 2; UPDATE [TORDENIA_INVE] SET [Quantity] = 10 WHERE [StorLocCode] = 'BULK2';" +
                "UPDATE [TORDENIA_LOCATION_ITEM] SET [MinQuantity] = 40, [MaxQuantity] = 50 WHERE [StorLocCode] = 'PICK1'");
            Host.Program.Replenish(new string[0]);
            // PICK2 needs 18 again, and BULK2's 10 are already held by PICK1's cut-back line, so
            // BULK1 supplies PICK2 once more.
            Assert.Equal("1:NN:10.0:2:BULK2>PICK1 2:NN:18.0:1:BULK1>PICK2", Lines(db));
        }

        [Fact]
        public void FailingLocationIsLoggedAndTheOthersGetOrdersFromUnblockedLocations()
        {
            string db = Company();
            // An in-memory appender on the repository the generator logs to captures its messages.
            var log = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository("Fensanix"), log);
            // PICK2 drops below its minimum so that it needs an order, PICK1 is added to
            // @TORDENIA_MOV_BRSL, and a trigger aborts any line inserted with PICK1 as its
            // destination.
            Sql(db, "UPDATE [TORDENIA_INVE] SET [Quantity] = 2 WHERE [StorLocCode] = 'PICK2';" +
                "INSERT INTO [@TORDENIA_MOV_BRSL] ([Code], [Name]) VALUES ('PICK1', 'Pick location');" +
                "CREATE TRIGGER [FAIL] BEFORE INSERT ON [TORDENIA_MOLI] WHEN NEW.[DestinationStorageLocationCode] = 'PICK1' BEGIN SELECT RAISE(ABORT, 'refused'); END");

            Host.Program.Replenish(new string[0]);

            // Only PICK2's order remains: 20 - 2 = 18 from BULK2, whose stock the failed PICK1
            // attempt did not keep.
            Assert.Equal("1:NN:18.0:2:BULK2>PICK2", Lines(db));
            // The failed PICK1 attempt left no header behind.
            Assert.Equal(1L, Sql(db, "SELECT COUNT(*) FROM [TORDENIA_MOHE]"));
            // The failure is logged with the item and the location.
            Assert.Contains(log.GetEvents(), e => e.RenderedMessage == "Could not create replenish move-order for A1 on PICK1");
        }
    }
}
