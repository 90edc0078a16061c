/*
 * Exports purchase deliveries, sales deliveries, invoices, credit notes and order confirmations
 * through Host.Program.Export and reads back the file each one writes. Setup installs a new data
 * directory, points IM_O_CP at an out folder next to it and runs the test's SQL. It may run more
 * than once in one test, and each call starts over. Export clears out before each run so the
 * folder holds only that run's file. It also checks that the folder exists exactly when Export
 * reports success, which lets a test see a refused export as null. The string constants are shared
 * insert statements that tests combine into documents.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace QualeVik.Tests
{
    /// <summary>Document exports that take a data object, through the host stand-in's export command.</summary>
    public class DocumentExportTests
    {
        private string m_db;
        private string m_out;

        private void Setup(params string[] sql)
        {
            // m_db and m_out are replaced on every call, so later Exec and Export calls work on
            // the newest database.
            m_db = InstallerTests.NewDataDir();
            InstallerTests.RunInstaller();
            m_out = Path.Combine(Path.GetDirectoryName(m_db), "out");
            Exec($"UPDATE [TORDENIA_CONFIG] SET [ConfigValue] = '{m_out}' WHERE [Code] = 'IM_O_CP'");
            Exec(sql);
        }

        private void Exec(params string[] sql)
        {
            // Each string is passed to Sql on its own, and one string may hold several statements
            // joined by semicolons, as Billing's does.
            foreach (string s in sql)
                InstallerTests.Sql(m_db, s);
        }

        /// <summary>Exports document 1; the root of the file written, or null when nothing was (and no file is there).</summary>
        private XElement Export(string code, string prefix)
        {
            // Deleting first means a second export in the same test is not confused with the file
            // from the first one.
            if (Directory.Exists(m_out))
                Directory.Delete(m_out, true);
            bool exported = Host.Program.Export(new[] { code, "1" });
            // A true result must create the folder and a false one must leave it absent, so a
            // refused export leaves no empty folder behind.
            Assert.Equal(exported, Directory.Exists(m_out));
            if (!exported)
                return null;
            string file = Directory.GetFiles(m_out).Single();
            Assert.Matches("^" + prefix + @"_\d{16}\.XML$", Path.GetFileName(file));
            return XDocument.Load(file).Root;
        }

        /// <summary>
        /// Returns null when a line lacks the element, so a missing element and an empty one can be
        /// told apart. A list element with several children gives their texts joined by commas, for
        /// example S1,S2.
        /// </summary>
        private static string[] Values(XElement root, string line, string element) =>
            root.Descendants(line).Select(l => l.Element(element) == null ? null : string.Join(",", l.Element(element).DescendantNodes().OfType<XText>().Select(t => t.Value))).ToArray();

        private const string Customer = "INSERT INTO [OCRD] ([CardCode], [CardName]) VALUES ('C1', 'Customer'), ('P1', 'Principal')";
        private const string Serial = "INSERT INTO [TORDENIA_SERIAL_NUMBER] ([InternalKey], [SerialNumber], [ItemCode], [ItemTransactionalInfoKey], [LogUnitIdentKey]) VALUES ";
        /// <summary>
        /// Links a serial to a document line by base type, entry and line; the tests pass the type
        /// as text.
        /// </summary>
        private const string Link = "INSERT INTO [TORDENIA_SERIAL_NUMBER_LINK] ([SerialKey], [BaseType], [BaseEntry], [BaseLine]) VALUES ";

        private const string Delivery = "INSERT INTO [ODLN] ([DocEntry], [DocNum], [CardCode], [CardName], [NumAtCard], [DocDate], [TrnspCode], [U_TORDENIA_DR_IMSC]," +
            " [U_TORDENIA_DR_IMSN], [U_TORDENIA_DR_COLLI], [U_MOV_SIS_TRACKNR], [U_TORDENIA_MOV_TXT01], [U_TORDENIA_MOV_TXT05]) VALUES (1, 601, 'C1', 'Customer', 'PO7', '2025-03-04', 2, 'P1', 'Principal', 3, 'TR1', 't1', 't5')";
        /// <summary>
        /// The statement ends at VALUES so that each test can append its own tuples.
        /// </summary>
        private const string DeliveryLines = "INSERT INTO [DLN1] ([DocEntry], [LineNum], [ItemCode], [Dscription], [Quantity], [U_TORDENIA_QUAN], [U_TORDENIA_BATC], [U_TORDENIA_BAT2]," +
            " [U_TORDENIA_BBDT], [U_TORDENIA_LUID], [U_TORDENIA_DR_SAL_LINENUM], [U_TORDENIA_DR_BAT_LINENUM], [KitLineNum], [BaseType], [BaseEntry], [BaseLine]) VALUES ";
        private const string Order = "INSERT INTO [ORDR] ([DocEntry], [DocNum], [CardCode], [NumAtCard], [DocDate], [DocDueDate], [U_TORDENIA_DR_IMSC]) VALUES (1, 901, 'C1', 'PO7', '2025-03-01', '2025-03-05', 'P1')";

        [Fact]
        public void PurchaseDeliveryMergesLinesOfOneItemAndWarehouseWithTheirSerialsAndStopsWhenTheVendorExportsAtPutAway()
        {
            Setup("INSERT INTO [OCRD] ([CardCode]) VALUES ('V1')",
                "INSERT INTO [OMRC] ([FirmCode], [FirmName]) VALUES (3, 'Maker')",
                "INSERT INTO [OITM] ([ItemCode], [FirmCode]) VALUES ('I1', 3), ('I2', 3)",
                "INSERT INTO [OPDN] ([DocEntry], [DocNum], [CardCode], [NumAtCard], [DocDate]) VALUES (1, 501, 'V1', 'ASN9', '2025-03-01')",
                "INSERT INTO [PDN1] ([DocEntry], [LineNum], [ItemCode], [Dscription], [Quantity], [WhsCode], [U_TORDENIA_QUAN], [U_TORDENIA_BATC], [U_TORDENIA_BAT2]," +
                " [U_TORDENIA_BBDT], [U_TORDENIA_QYSC], [U_TORDENIA_DR_SAL_LINENUM]) VALUES (1, 0, 'I1', 'Widget', 5, 'W1', '2|3', 'B1|B2', '|', '20250101|20250201', 'OK|OK', 10)," +
                " (1, 1, 'I1', 'Widget', 4, 'W1', '4', 'B1', '', '20250101', 'OK', 10), (1, 2, 'I2', 'Widget', 2, 'W2', '2', 'B1', '', '20250101', 'OK', 10)",
                Serial + "(1, 'S1', 'I1', NULL, NULL), (2, 'S2', 'I1', NULL, NULL)", Link + "(1, '20', 1, 0), (2, '20', 1, 1)");

            XElement root = Export("DRL_IPDL", "PGR_501");
            Assert.Equal("purchaseGoodsReceipt", root.Name.LocalName);
            // orderNumber comes from NumAtCard and localPrincipalID from the vendor's CardCode.
            Assert.Equal("ASN9/V1/20250301", string.Join("/", new[] { "orderNumber", "localPrincipalID", "receiptDate" }.Select(e => root.Descendants(e).Single().Value)));
            Assert.Equal(new[] { "I1", "I2", "I1" }, Values(root, "receiptLine", "sku"));
            Assert.Equal(new[] { "6", "2", "3" }, Values(root, "receiptLine", "quantity"));
            Assert.Equal(new[] { "W1", "W2", "W1" }, Values(root, "receiptLine", "warehouseCode"));
            Assert.Equal(new[] { "B1", "B1", "B2" }, Values(root, "receiptLine", "batch"));
            Assert.Equal(new[] { "S1,S2", "", "S1" }, Values(root, "receiptLine", "SerialNumberList"));
            // vendorCode is the manufacturer name reached through the items' FirmCode 3, not the
            // vendor V1.
            Assert.Equal(new[] { "Maker", "Maker", "Maker" }, Values(root, "receiptLine", "vendorCode"));

            // With U_TORDENIA_MOV_EPGR set on the vendor, the same document exports nothing.
            Exec("UPDATE [OCRD] SET [U_TORDENIA_MOV_EPGR] = 'Y'");
            Assert.Null(Export("DRL_IPDL", "PGR_501"));
        }

        [Fact]
        public void SalesDeliveryMergesLinesOfOnePalletAndStopsUnlessSentAfterDelivery()
        {
            Setup(Customer, Order, Delivery,
                DeliveryLines + "(1, 0, 'A', 'Apple', 5, '2|3', 'X|Y', '|', '20250101|20250102', '7|', 1, 1, NULL, NULL, NULL, NULL)," +
                " (1, 1, 'A', 'Apple', 4, '4', 'X', '', '20250101', '7', 1, 1, NULL, NULL, NULL, NULL)",
                "INSERT INTO [TORDENIA_LUID] ([InternalKey], [SupplierLogisticUnitID]) VALUES (7, 'SP7')",
                "INSERT INTO [TORDENIA_ITRI] ([InternalKey], [ItemCode], [BatchNumber], [BestBeforeDate]) VALUES (5, 'A', 'X', '2025-01-01')",
                Serial + "(1, 'SA', 'A', 5, 7)", Link + "(1, '15', 1, 0)");

            XElement root = Export("DRL_IRDR", "DSP_601");
            Assert.Equal("despatchConfirmation", root.Name.LocalName);
            // The scheduled date matches the order's DocDueDate, and the package count is the
            // header's colli value 3.
            Assert.Equal("20250305/20250304/3/TR1/t1/t5", string.Join("/", new[] { "scheduledDeliveryDate", "despatchDate", "numberOfPackages", "trackingNumber", "TextField1", "TextField5" }
                .Select(e => root.Descendants(e).Single().Value)));
            // X on pallet 7 merges 2 and 4 into 6, and Y stays at 3.
            Assert.Equal(new[] { "6", "3" }, Values(root, "despatchLine", "quantity"));
            Assert.Equal(new[] { "X", "Y" }, Values(root, "despatchLine", "batch"));
            Assert.Equal(new[] { "SP7", "" }, Values(root, "despatchLine", "supplierPalletID"));
            Assert.Equal(new[] { "SA", "" }, Values(root, "despatchLine", "SerialNumberList"));

            // AFTER_PACKING on the customer stops the despatch export.
            Exec("UPDATE [OCRD] SET [U_TORDENIA_MOV_SDSP] = 'AFTER_PACKING'");
            Assert.Null(Export("DRL_IRDR", "DSP_601"));
        }

        [Fact]
        public void KitComponentFoldsOntoItsKitLineOnlyForPrincipal120005()
        {
            Setup(Customer, Delivery, "UPDATE [ODLN] SET [U_TORDENIA_DR_IMSC] = '120005'",
                "INSERT INTO [OITM] ([ItemCode]) VALUES ('K'), ('P')",
                DeliveryLines + "(1, 0, 'K', 'Kit', 1, '1', '', '', '', '', 1, 0, NULL, NULL, NULL, NULL), (1, 1, 'P', 'Part', 2, '2', 'PB', '', '20260101', '', 1, 0, 0, NULL, NULL, NULL)",
                Serial + "(1, 'SK', 'P', NULL, NULL)", Link + "(1, '15', 1, 1)");

            XElement root = Export("DRL_IRDR", "DSP_601");
            Assert.Equal(new[] { "K" }, Values(root, "despatchLine", "sku"));
            // Only the kit line is written. It keeps the kit's quantity 1 and takes the part's
            // batch, expiry and serial.
            Assert.Equal(new[] { "1/PB/20260101/SK" }, root.Descendants("despatchLine")
                .Select(l => string.Join("/", new[] { "quantity", "batch", "expiryDate", "SerialNumberList" }.Select(e => l.Element(e).Value))));

            Exec("UPDATE [ODLN] SET [U_TORDENIA_DR_IMSC] = 'P1'");
            // For any other principal the part stays a line of its own.
            Assert.Equal(new[] { "K", "P" }, Values(Export("DRL_IRDR", "DSP_601"), "despatchLine", "sku"));
        }

        [Fact]
        public void SalesDeliveryGlsLineGoesIntoTheExtensionsPath()
        {
            Setup(Customer, Delivery,
                "INSERT INTO [DLN12] ([DocEntry], [StreetS], [StreetNoS], [ZipCodeS], [CityS], [CountryS]) VALUES (1, 'Main', '12', '1000', 'Town', 'BE')",
                "INSERT INTO [OSHP] ([TrnspCode], [TrnspName]) VALUES (2, 'GLS')");
            string path = Path.Combine(Path.GetDirectoryName(m_db), "gls");
            // SD2-EP gives the folder that the GLS file is written to; the out folder is not used.
            Exec($"UPDATE [TORDENIA_EXTENSION_PARAMETER] SET [DefaultValue] = '{path}' WHERE [Code] = 'SD2-EP'");

            Assert.True(Host.Program.Export(new[] { "DRL_ISD2", "1" }));
            string file = Directory.GetFiles(path).Single();
            Assert.Matches(@"^GLS_601_\d{16}\.csv$", Path.GetFileName(file));
            // The line joins the principal code and customer reference, then the customer name.
            // Next come street with number, zip, city and country from DLN12, the carrier name
            // from OSHP through TrnspCode 2, and the colli count 3. The remaining fields are
            // expected as they stand.
            Assert.Equal("P1PO7;Customer;Main 12;1000;Town;BE;GLS;4;3;PCO;100670816;iov Principal\n", File.ReadAllText(file));
            Assert.False(Directory.Exists(m_out));
        }

        /// <summary>
        /// Invoice and credit note both take their header, address, payment term and contact rows
        /// from here. Totals of 121 with VAT 21 give TotalNetto 100.
        /// </summary>
        private static string Billing(string header, string address) =>
            $"INSERT INTO [{header}] ([DocEntry], [DocNum], [CardCode], [CardName], [CntctCode], [NumAtCard], [DocDate], [DocDueDate], [DocCur], [LicTradNum], [GroupNum]," +
            " [DocTotal], [VatSum], [DiscSum], [U_TORDENIA_DR_IMSC]) VALUES (1, 701, 'C1', 'Customer', 4, 'PO7', '2025-03-06', '2025-04-05', 'EUR', 'BE123', 1, 121, 21, 5, 'P1');" +
            $" INSERT INTO [{address}] ([DocEntry], [CityS], [CityB]) VALUES (1, 'Town', 'Billtown');" +
            " INSERT INTO [OCTG] ([GroupNum], [PymntGroup]) VALUES (1, '30 days'); INSERT INTO [OCPR] ([CntctCode], [CardCode], [Name]) VALUES (4, 'C1', 'Ann');" +
            // The delivery line 1/0 that the invoice line 1/0 was made from, itself made from order line 1/3.
            " INSERT INTO [DLN1] ([DocEntry], [LineNum], [BaseType], [BaseEntry], [BaseLine]) VALUES (1, 0, 17, 1, 3)";

        /// <summary>
        /// The column list is left without its closing parenthesis so the credit note can append
        /// NoInvtryMv before closing it.
        /// </summary>
        private const string InvoiceLines = "([DocEntry], [LineNum], [ItemCode], [Dscription], [Quantity], [PriceBefDi], [Price], [LineTotal], [VatPrcnt], [VatSum]," +
            " [BaseType], [BaseEntry], [BaseLine], [BaseRef], [U_TORDENIA_QUAN], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [U_TORDENIA_QYSC]";

        [Fact]
        public void SalesInvoiceSplitsLinesPerBatchWithTotalsAndOrderReference()
        {
            // One line of 6 split into 2, 3 and 1. The first two parts are batch X with one date,
            // and the last is batch Y with no date.
            Setup(Customer, Billing("OINV", "INV12"),
                $"INSERT INTO [INV1] {InvoiceLines}) VALUES (1, 0, 'A', 'Apple', 6, 10, 10, 60, 21, 12.6, 15, 1, 0, '601', '2|3|1', 'X|X|Y', '20250101|20250101|', 'OK|OK|OK')");

            XElement root = Export("DRL_ISIN", "INV_701");
            Assert.Equal("INV/100/Billtown/Ann/Town/30 days/BE123", string.Join("/", new[] { "InvoiceType", "TotalNetto", "BillTo/city", "BillTo/contactName", "ShipTo/city", "PaymentTerms", "clientVAT" }
                .Select(e => root.Element("InvoiceHeader").XPathSelectElement(e).Value)));
            XElement[] lines = root.Descendants("InvoiceLine").OrderBy(l => l.Element("Batch").Value).ToArray();
            Assert.Equal(new[] { "X/5/50/10.5/601/0/1/3", "Y/1/10/2.1/601/0/1/3" }, lines.Select(l => string.Join("/",
                new[] { "Batch", "Quantity", "LineTotal", "LineVAT", "DeliveryNoteNumber", "DeliveryNoteLineNumber", "OrderNumber", "OrderLineNumber" }.Select(e => l.Element(e).Value))));
        }

        [Fact]
        public void SalesCreditNoteIsTypeCnAndMarksLinesWithoutStockReturned()
        {
            Setup(Customer, Billing("ORIN", "RIN12"),
                "INSERT INTO [INV1] ([DocEntry], [LineNum], [BaseType], [BaseEntry], [BaseLine]) VALUES (1, 0, 15, 1, 0)",
                $"INSERT INTO [RIN1] {InvoiceLines}, [NoInvtryMv]) VALUES (1, 0, 'A', 'Apple', 2, 10, 10, 20, 21, 4.2, 13, 1, 0, '701', '2', 'X', '20250101', 'DAMAGED', 'N')," +
                " (1, 1, 'A', 'Apple', 3, 10, 10, 30, 21, 6.3, NULL, NULL, NULL, NULL, '3', 'X', '20250101', 'DAMAGED', 'Y')");

            XElement root = Export("DRL_ISCN", "INV_701");
            Assert.Equal("CN/100", root.Descendants("InvoiceType").Single().Value + "/" + root.Descendants("TotalNetto").Single().Value);
            // The line without stock movement writes no Batch element, is reported as RETURNED
            // instead of DAMAGED, and has empty references. The other line's DeliveryNoteNumber is
            // the delivery's entry 1, reached through the invoice, not BaseRef 701.
            Assert.Equal(new[] { "X", null }, Values(root, "InvoiceLine", "Batch"));
            Assert.Equal(new[] { "DAMAGED", "RETURNED" }, Values(root, "InvoiceLine", "QualityStatus"));
            Assert.Equal(new[] { "4.2", "6.3" }, Values(root, "InvoiceLine", "LineVAT"));
            Assert.Equal(new[] { "1/0/1/3", "///" }, root.Descendants("InvoiceLine").Select(l => string.Join("/",
                new[] { "DeliveryNoteNumber", "DeliveryNoteLineNumber", "OrderNumber", "OrderLineNumber" }.Select(e => l.Element(e).Value))));
        }

        [Fact]
        public void QuantitiesKeepTheirDecimalPointUnderACommaDatabaseCulture()
        {
            // nl-NL uses a comma as its decimal separator. The variable is cleared in finally so
            // later tests use the default connection.
            Environment.SetEnvironmentVariable("FENSANIX_CONNECTION", "Server=localhost;CompanyDB=SBODemo_US;DBCultureInfo=nl-NL");
            try
            {
                Setup(Customer, Order, "INSERT INTO [RDR1] ([DocEntry], [LineNum], [ItemCode], [Quantity]) VALUES (1, 0, 'A', 2.5)", Delivery,
                    DeliveryLines + "(1, 0, 'A', 'Apple', 2.5, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL)");
                // 2.5 must keep its decimal point in the order confirmation and in the despatch.
                Assert.Equal(new[] { "2.5" }, Values(Export("DRL_ISOR", "SOC_901"), "SalesOrderLine", "quantity"));
                Assert.Equal(new[] { "2.5" }, Values(Export("DRL_IRDR", "DSP_601"), "despatchLine", "quantity"));
                foreach (string[] billing in new[] { new[] { "OINV", "INV12", "INV1", "DRL_ISIN" }, new[] { "ORIN", "RIN12", "RIN1", "DRL_ISCN" } })
                {
                    // Setup runs again so each billing document gets a fresh database under the
                    // same culture.
                    Setup(Customer, Billing(billing[0], billing[1]), $"INSERT INTO [{billing[2]}] {InvoiceLines}) VALUES (1, 0, 'A', 'Apple', 2.5, 10, 10, 25, 21, 5.25, NULL, NULL, NULL, NULL, NULL, 'X', NULL, 'OK')");
                    Assert.Equal(new[] { "2.5" }, Values(Export(billing[3], "INV_701"), "InvoiceLine", "Quantity"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("FENSANIX_CONNECTION", null);
            }
        }

        [Fact]
        public void SalesOrderConfirmationOnlyForAKnownPrincipalThatWantsIt()
        {
            // One order line of 2 at 10 with a 50% discount and 21% VAT, with serial SO linked to
            // it.
            Setup(Customer, Order,
                "INSERT INTO [RDR1] ([DocEntry], [LineNum], [ItemCode], [Quantity], [PriceBefDi], [DiscPrcnt], [VatPrcnt], [U_TORDENIA_BATC], [U_TORDENIA_BBDT], [U_TORDENIA_DR_BAT_LINENUM])" +
                " VALUES (1, 0, 'A', 2, 10, 50, 21, 'X', '20250101', 2)",
                Serial + "(1, 'SO', 'A', NULL, NULL)", Link + "(1, '17', 1, 0)");

            XElement root = Export("DRL_ISOR", "SOC_901");
            Assert.Equal("SalesOrderConfirmation", root.Name.LocalName);
            // Net is 2 × 10 × 0.5 = 10 and the discount is the other 10. VAT is 21% of 10 = 2.1
            // and gross is 12.1. The scheduled date is DocDueDate.
            Assert.Equal("20250305/10/10/2.1/12.1", string.Join("/", new[] { "scheduledDeliveryDate", "TotalNetto", "TotalDiscount", "TotalVAT", "TotalBrutto" }
                .Select(e => root.Descendants(e).Single().Value)));
            // orderLineNumber is LineNum 0 and batchLineNumber is U_TORDENIA_DR_BAT_LINENUM 2. The
            // unit price after discount is 5.
            Assert.Equal("0/2/X/20250101/5/10/2.1/SO", string.Join("/", new[] { "orderLineNumber", "batchLineNumber", "batch", "expiryDate", "UnitPriceWithDiscount", "LineTotal", "LineVAT", "SerialNumberList" }
                .Select(e => root.Descendants("SalesOrderLine").Single().Element(e).Value)));

            // P1 with U_TORDENIA_DR_SND_SOC unset exports; set to 'N', it refuses.
            Exec("UPDATE [OCRD] SET [U_TORDENIA_DR_SND_SOC] = 'N' WHERE [CardCode] = 'P1'");
            Assert.Null(Export("DRL_ISOR", "SOC_901"));
            // Principal code ZZ has no OCRD row, so the export refuses even with the flag set to
            // 'Y' on every partner.
            Exec("UPDATE [ORDR] SET [U_TORDENIA_DR_IMSC] = 'ZZ'", "UPDATE [OCRD] SET [U_TORDENIA_DR_SND_SOC] = 'Y'");
            Assert.Null(Export("DRL_ISOR", "SOC_901"));
        }
    }
}
