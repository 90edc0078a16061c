/*
 * Checks the business partner, stock level and stock move exports, started through
 * Host.Program.Export with an extension code and optional arguments. Company builds a new company,
 * points IM_O_CP at an "out" folder and runs the given SQL. Files reads back the files with a
 * given name prefix, sorted, with the 16-digit timestamp removed from their names, and Values
 * collects element texts. The Stock script, shared by the stock and move tests, sets up items of
 * several partners and manufacturers, inventory on two locations in different quality statuses,
 * and serial numbers.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>Business partner, stock and stock-move exports as the host starts them.</summary>
    public class StockExportTests
    {
        /// <summary>
        /// Partners 2355, 103005X and 116010 take the export's special paths: 2355 is skipped,
        /// 103005X is limited to its own manufacturer, and 116010 is summed over its locations.
        /// B1's stock is negative, and SN0 is out of stock with no unit.
        /// </summary>
        private const string Stock = @"
INSERT INTO OMRC VALUES (1, 'PLANT-A'), (2, '2355'), (3, '103005X');
INSERT INTO OITM (ItemCode, CardCode, FirmCode) VALUES ('A1', 'P1', 1), ('B1', 'P2', 1), ('S1', 'P2', NULL), ('X1', '103005X', 1), ('X2', '103005X', 3),
    ('K1', '2355', 1), ('W1', '116010', 2), ('W2', '116010', 1);
INSERT INTO TORDENIA_ITRI VALUES (1, 'A1', 'LOT1', NULL, '2030-05-01'), (2, 'S1', 'LOTS', NULL, '2031-01-02'), (3, 'B1', 'LB', NULL, NULL);
INSERT INTO TORDENIA_OSE (Code, TordeniaWhsCode, SboWhsCode) VALUES ('LOC1', 'WH1', NULL), ('LOC2', 'WH2', NULL);
INSERT INTO TORDENIA_INVE (ItemCode, StorLocCode, QualityStatusCode, ItemTransactionalInfoKey, LogUnitIdentKey, Quantity, Uom) VALUES
    ('A1', 'LOC1', 'RELEASED', 1, NULL, 10, 'PCS'), ('A1', 'LOC2', 'RELEASED', 1, NULL, 2, 'PCS'), ('B1', 'LOC1', 'BLOCKED', 3, NULL, -4, 'PCS'),
    ('S1', 'LOC1', 'RELEASED', 2, 7, 2, 'PCS'), ('X1', 'LOC1', 'RELEASED', NULL, NULL, 1, 'PCS'), ('X2', 'LOC1', 'RELEASED', NULL, NULL, 3, 'PCS'),
    ('K1', 'LOC1', 'RELEASED', NULL, NULL, 5, 'PCS'), ('W1', 'LOC1', 'RELEASED', NULL, NULL, 6, 'PCS'), ('W2', 'LOC1', 'RELEASED', NULL, NULL, 7, 'PCS'),
    ('W2', 'LOC2', 'RELEASED', NULL, NULL, 8, 'PCS');
INSERT INTO TORDENIA_SERIAL_NUMBER (SerialNumber, ItemCode, ItemTransactionalInfoKey, LogUnitIdentKey, InStock) VALUES
    ('SN1', 'S1', 2, 7, 'Y'), ('SN2', 'S1', 2, 7, 'Y'), ('SN0', 'S1', 2, NULL, 'N');";

        /// <summary>A company after the installer, with the data given and the output folder IM_O_CP set; returns that folder.</summary>
        private static string Company(string data)
        {
            string db = NewDataDir();
            RunInstaller();
            string folder = Path.Combine(Path.GetDirectoryName(db), "out");
            // The data script runs after the config update in the same batch.
            Sql(db, $"UPDATE [TORDENIA_CONFIG] SET [ConfigValue] = '{folder}' WHERE [Code] = 'IM_O_CP';" + data);
            return folder;
        }

        /// <summary>The files written, by their name with the timestamp taken out.</summary>
        private static XElement[] Files(string folder, string prefix, out string[] names)
        {
            // A missing folder gives no files rather than an exception, so a test can assert that
            // an export wrote nothing. Sorting by full path fixes the order of the returned
            // arrays.
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, prefix + "*").OrderBy(f => f).ToArray() : new string[0];
            // This removes one underscore followed by 16 digits from each name, turning a
            // timestamped name into one like STK_PID_P1.XML.
            names = files.Select(f => System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(f), @"_\d{16}", "")).ToArray();
            return files.Select(f => XDocument.Load(f).Root).ToArray();
        }

        /// <summary>
        /// Collects matching elements at any depth, in document order.
        /// </summary>
        private static string[] Values(XElement root, string name) => root.Descendants(name).Select(e => e.Value).ToArray();

        [Fact]
        public void BusinessPartnerExportWritesOneFilePerPrincipal()
        {
            string folder = Company(@"
INSERT INTO OPLN VALUES (1, 'Retail');
INSERT INTO OCRD (CardCode, CardName, CardType, CntctPrsn, frozenFor, ListNum, LicTradNum, U_TORDENIA_DR_LISC) VALUES
    ('C1', 'Shop One', 'C', 'Ann', 'N', 1, 'NL001', 'P1'), ('C2', 'Shop Two', 'C', NULL, 'Y', 1, NULL, 'P2'), ('C3', 'Shop Three', 'C', 'Bob', 'N', NULL, 'BE3', 'P1'),
    ('101006', 'Left out', 'C', NULL, 'N', NULL, NULL, 'P2'), ('V1', 'Vendor', 'S', NULL, 'N', NULL, NULL, 'P1');
INSERT INTO CRD1 VALUES ('C1', 'Main', 'B', 'Main St', '12', 'Town', '1000', 'NL'), ('C1', 'Dock', 'S', 'Quay', '3', 'Port', '2000', 'NL');");

            // An empty partner code with type C exports all customers.
            Assert.True(Host.Program.Export(new[] { "DRL_IBP", "", "C" }));
            string[] names;
            XElement[] files = Files(folder, "CMD_", out names);
            // There is one file per principal in U_TORDENIA_DR_LISC, numbered 1 and 2. Vendor V1
            // and partner 101006 are in neither.
            Assert.Equal(new[] { "CMD_PID_P1_1.XML", "CMD_PID_P2_2.XML" }, names);
            // C1 and C3 are the customers of principal P1.
            Assert.Equal(new[] { "C1", "C3" }, Values(files[0], "CustomerCode"));
            // The bill-to street joins street and number: Main St 12.
            Assert.Equal(new[] { "Main St 12" }, files[0].Descendants("BillTo").Elements("street").Select(e => e.Value));
            Assert.Equal(new[] { "Port" }, files[0].Descendants("ShipTo").Elements("city").Select(e => e.Value));
            // C3 has no price list, so its PriceList is empty.
            Assert.Equal(new[] { "Retail", "" }, Values(files[0], "PriceList"));
            // The frozen customer C2 is still exported, with CustomerActive N.
            Assert.Equal(new[] { "C2", "N" }, Values(files[1], "CustomerCode").Concat(Values(files[1], "CustomerActive")));

            // Only a partner code: its type is looked up; a vendor is not exported.
            Assert.False(Host.Program.Export(new[] { "DRL_IBP", "V1", "" }));
            // The file for a single partner is named after that partner, C3, not after its
            // principal.
            Assert.True(Host.Program.Export(new[] { "DRL_IBP", "C3", "" }));
            Files(folder, "CMD_PID_C3", out names);
            Assert.Equal(new[] { "CMD_PID_C3_1.XML" }, names);
        }

        [Fact]
        public void StockExportWritesStockFilesPerPrincipalWithSerialNumbers()
        {
            string folder = Company(Stock);

            Assert.True(Host.Program.Export(new[] { "DRL_ISDR" }));
            string[] names;
            // The STK_2 prefix keeps the STK_Plant_ files out of this set.
            XElement[] stock = Files(folder, "STK_2", out names);
            // There is one stock file per partner with stock, and none for 2355 even though K1 has
            // stock.
            Assert.Equal(new[] { "STK_PID_103005X.XML", "STK_PID_116010.XML", "STK_PID_P1.XML", "STK_PID_P2.XML" }, names);
            // A1 is summed over LOC1 and LOC2 (10 + 2 = 12), with batch LOT1 and expiry 20300501.
            Assert.Equal(new[] { "A1", "12", "20300501", "PCS", "LOT1", "RELEASED" }, stock[2].Descendants("stockLevelLine").Single().Elements().Select(e => e.Value));
            // P2: the negative stock of B1 gives no line; S1 carries its serial numbers in stock.
            Assert.Equal(new[] { "S1" }, Values(stock[3], "sku"));
            // SN0 is not in stock, so only SN1 and SN2 are listed.
            Assert.Equal(new[] { "SN1", "SN2" }, Values(stock[3], "SerialNumber"));

            XElement[] plant = Files(folder, "STK_Plant_", out names);
            // Unlike the stock files, the plant files include 2355.
            Assert.Equal(new[] { "STK_Plant_PID_103005X.XML", "STK_Plant_PID_116010.XML", "STK_Plant_PID_2355.XML", "STK_Plant_PID_P1.XML", "STK_Plant_PID_P2.XML" }, names);
            // P2's plant lines, whsCode left out. S1 has no manufacturer, so its plant is empty.
            // B1 keeps its negative -4 here and, having no expiry, gives an empty date.
            Assert.Equal(new[] { "", "S1", "LOTS", "2", "RELEASED", "20310102", "PLANT-A", "B1", "LB", "-4", "BLOCKED", "" },
                plant[4].Descendants("stockLevelLine").SelectMany(l => l.Elements().Where(e => e.Name != "whsCode")).Select(e => e.Value));
        }

        [Fact]
        public void StockExportAppliesPartnerManufacturerAndPlantLists()
        {
            string folder = Company(Stock);

            Host.Program.Export(new[] { "DRL_ISDR" });
            string[] names;
            XElement[] stock = Files(folder, "STK_2", out names);
            // 2355 is skipped; of vendor 103005X only what its own manufacturer made; 116010 summed over its locations.
            Assert.DoesNotContain("STK_PID_2355.XML", names);
            // X1 (manufacturer PLANT-A) is dropped, while X2, whose manufacturer is named 103005X
            // like the partner, stays.
            Assert.Equal(new[] { "X2" }, Values(stock[0], "sku"));
            // W2's 7 on LOC1 and 8 on LOC2 add up to 15 in a single line.
            Assert.Equal(new[] { "W1", "W2", "6", "15" }, Values(stock[1], "sku").Concat(Values(stock[1], "quantity")));

            XElement[] plant = Files(folder, "STK_Plant_", out names);
            // Plant 2355 is left out (W1); 116010 is given per warehouse, other partners get no warehouse.
            Assert.Equal(new[] { "W2", "W2" }, Values(plant[1], "sku"));
            Assert.Equal(new[] { "WH1", "WH2" }, Values(plant[1], "whsCode"));
            Assert.Equal(new[] { "7", "8" }, Values(plant[1], "quantity"));
            // plant[0] is 103005X's file; its two items carry different manufacturers.
            Assert.Equal(new[] { "103005X", "PLANT-A" }, Values(plant[0], "plantId"));
            // 2355's plant file has K1 with an empty warehouse.
            Assert.Equal(new[] { "" }, Values(plant[2], "whsCode"));
        }

        [Fact]
        public void StockQuantitiesKeepTheirDecimalPointUnderACommaCulture()
        {
            // X2 gets a fractional quantity, and move 2 gets a 3.5 line so the move export is
            // covered too.
            string folder = Company(Stock + "UPDATE TORDENIA_INVE SET Quantity = 1.5 WHERE ItemCode = 'X2';" +
                "INSERT INTO TORDENIA_MVLI (DocEntry, LineNum, ItemCode, Quantity, Uom, ItemTransactionalInfoKey, SrcQualityStatusCode, DestQualityStatusCode, SrcStorLocCode)" +
                " VALUES (2, 0, 'A1', 3.5, 'PCS', 1, 'RELEASED', 'BLOCKED', 'LOC1');");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under nl-NL, 1.5 formats as 1,5 by default, and the files must still show 1.5.
            CultureInfo.CurrentCulture = new CultureInfo("nl-NL");
            try
            {
                Host.Program.Export(new[] { "DRL_ISDR" });
                // The "move" argument with a move order entry starts the move export for order 2.
                Host.Program.Export(new[] { "DRL_ISDR", "move", "2" });
            }
            finally
            {
                // The previous culture is restored in finally, so a failing export does not change
                // the culture for later tests.
                CultureInfo.CurrentCulture = culture;
            }
            string[] names;
            Assert.Equal(new[] { "1.5" }, Values(Files(folder, "STK_2", out names)[0], "quantity"));
            Assert.Equal(new[] { "3.5" }, Values(Files(folder, "STU_", out names).Single(), "quantity"));
        }

        [Fact]
        public void MoveExportWritesReceiptOrQualityChangeFiles()
        {
            string folder = Company(Stock + @"
INSERT INTO OPDN VALUES (5, 1005, 'V1', 'PO-77', '2024-03-05', 'first receipt');
INSERT INTO PDN1 (DocEntry, LineNum, ItemCode, Dscription, Quantity, U_TORDENIA_DR_SAL_LINENUM) VALUES (5, 0, 'S1', 'Scanner', 2, 3), (5, 1, 'A1', 'Apple', 10, 4);
INSERT INTO TORDENIA_REASON VALUES ('DM', 'Damaged');
INSERT INTO TORDENIA_MVLI (DocEntry, LineNum, ItemCode, Quantity, Uom, ItemTransactionalInfoKey, SrcQualityStatusCode, DestQualityStatusCode,
    SrcStorLocCode, DestLogUnitIdentKey, BaseType, BaseEntry, BaseLine, ReasonCode, ReasonFreeText) VALUES
    (1, 0, 'S1', 2, 'PCS', 2, NULL, 'RELEASED', 'DOCK', 7, '20', 5, 0, NULL, NULL), (1, 1, 'A1', 6, 'PCS', 1, NULL, 'RELEASED', 'DOCK', 7, '20', 5, 1, NULL, NULL),
    (1, 2, 'A1', 4, 'PCS', 1, NULL, 'RELEASED', 'DOCK', 7, '20', 5, 1, NULL, NULL),
    (2, 0, 'A1', 3, 'PCS', 1, 'RELEASED', 'BLOCKED', 'LOC1', NULL, NULL, NULL, NULL, 'DM', 'crushed'),
    (2, 1, 'B1', 1, 'PCS', 3, 'BLOCKED', 'RELEASED', 'LOC2', NULL, NULL, NULL, NULL, NULL, NULL),
    (2, 2, 'B1', 1, 'PCS', 3, 'RELEASED', 'RELEASED', 'LOC1', NULL, NULL, NULL, NULL, NULL, NULL),
    (3, 0, 'A1', 1, 'PCS', 1, 'RELEASED', 'RELEASED', 'LOC1', NULL, NULL, NULL, NULL, NULL, NULL);");

            Assert.True(Host.Program.Export(new[] { "DRL_ISDR", "move", "1" }));
            string[] names;
            XElement pgr = Files(folder, "PGR_", out names).Single();
            // The receipt file is named after the receipt's DocNum, 1005.
            Assert.Equal(new[] { "PGR_1005.XML" }, names);
            Assert.Equal(new[] { "PO-77", "V1", "1005", "20240305", "first receipt" }, pgr.Element("receiptHeader").Elements().Select(e => e.Value));
            // The two A1 lines of one delivery line are merged; lines come in key order; only S1 has serials on the unit.
            Assert.Equal(new[] { "A1", "S1" }, Values(pgr, "sku"));
            Assert.Equal(new[] { "10", "2" }, Values(pgr, "quantity"));
            Assert.Equal(new[] { "4", "3" }, Values(pgr, "asnLineID"));
            // Only S1 has serials on unit 7 in stock, and SN1 and SN2 run together in the element
            // text.
            Assert.Equal(new[] { "", "SN1SN2" }, Values(pgr, "SerialNumberList"));

            Assert.True(Host.Program.Export(new[] { "DRL_ISDR", "move", "2" }));
            XElement[] stu = Files(folder, "STU_", out names);
            // Move 2's quality changes are split by principal. Its RELEASED-to-RELEASED B1 line
            // gives no line.
            Assert.Equal(new[] { "STU_PID_P1.XML", "STU_PID_P2.XML" }, names);
            // Reason code, description and free text run together as DMDamagedcrushed, and LOC1 is
            // reported as its warehouse WH1.
            Assert.Equal(new[] { "A1", "3", "20300501", "PCS", "LOT1", "RELEASED", "BLOCKED", "DMDamagedcrushed", "WH1", "", "PLANT-A" },
                stu[0].Descendants("stockUpdateLine").Single().Elements().Select(e => e.Value));
            Assert.Equal(new[] { "B1" }, Values(stu[1], "sku"));
            // LOC2 is reported as its warehouse WH2.
            Assert.Equal(new[] { "WH2" }, Values(stu[1], "fromStorageLocation"));

            // A move with neither receipt lines nor a status change.
            Assert.False(Host.Program.Export(new[] { "DRL_ISDR", "move", "3" }));
            // Only the PGR file and the two STU files exist, so move 3 wrote nothing.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
    }
}
