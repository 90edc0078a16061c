/*
 * Checks the despatch (PCF, DSP), air-waybill and serialisation XML files the host writes for pick
 * list 5 and delivery 9, and the interface monitor entries that track each export. The constructor
 * gives each test its own company, points IM_O_PTH and IM_O_CP at folders beside it, and loads the
 * Data script. The tests call the host entry points, read the single file that matches a name
 * pattern, and compare flattened element values. Monitor reads back one monitor entry, which is
 * how retries and failures are observed.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Fensanix.Sbo.Logex.QualeVik.BusinessObjects;
using Fensanix.Sbo.Logex.QualeVik.Providers;
using Xunit;
using static QualeVik.Tests.InstallerTests;

namespace QualeVik.Tests
{
    /// <summary>The pick-list despatch, air-waybill and serialisation files the WMS host asks for.</summary>
    public class PickListFileTests
    {
        // Order 1 (lines 10 and 20) picked on pick list 5: item A on two pick list lines (2 + 1, serials S1 S2 and S3;
        // S4 sits on another logistic unit than the move line; S1 has a batch key without batch number), item B 3 boxes of 2 in batch B1; delivery 9.
        private const string Data = @"
INSERT INTO OCRD (CardCode, CardName) VALUES ('C1', 'Customer One');
INSERT INTO ORDR (DocEntry, DocNum, CardCode, CardName, NumAtCard, DocDate, DocDueDate, U_TORDENIA_DR_IMSC, U_TORDENIA_DR_COLLI, U_TORDENIA_MOV_TRAC, U_TORDENIA_MOV_TXT01)
  VALUES (1, 101, 'C1', 'Customer One', 'PO-1', '2026-03-01', '2026-03-02', 'IM1', 2, 'TRAC1', 'text 1');
INSERT INTO RDR1 (DocEntry, LineNum, ItemCode, FreeTxt, U_TORDENIA_DR_SAL_LINENUM, U_TORDENIA_DR_BAT_LINENUM) VALUES (1, 0, 'A', 'free A', 10, 1), (1, 1, 'B', NULL, 20, 1);
INSERT INTO TORDENIA_PLPL (DocEntry, LineNum, BaseType, BaseEntry, BaseLine) VALUES (1, 0, '17', 1, 0), (1, 1, '17', 1, 0), (1, 2, '17', 1, 1);
INSERT INTO TORDENIA_PLLI (DocEntry, LineNum, BaseEntry, BaseLine, ItemCode) VALUES (5, 0, 1, 0, 'A'), (5, 1, 1, 1, 'A'), (5, 2, 1, 2, 'B');
INSERT INTO TORDENIA_ITRI (InternalKey, ItemCode, BatchNumber, BestBeforeDate) VALUES (1, 'B', 'B1', '2027-01-31'), (2, 'A', NULL, NULL);
INSERT INTO TORDENIA_MVLI (DocEntry, LineNum, ItemCode, Dscription, Quantity, QuantityPerUom, Uom, ItemTransactionalInfoKey, DestLogUnitIdentKey)
  VALUES (7, 0, 'A', 'Item A', 2, 1, 'PCS', NULL, 1), (7, 1, 'A', 'Item A', 1, 1, 'PCS', NULL, NULL), (7, 2, 'B', 'Item B', 3, 2, 'BOX', 1, NULL);
INSERT INTO TORDENIA_LPLM VALUES (5, 0, 7, 0), (5, 1, 7, 1), (5, 2, 7, 2);
INSERT INTO TORDENIA_SERIAL_NUMBER (InternalKey, SerialNumber, ItemCode, LogUnitIdentKey, ItemTransactionalInfoKey) VALUES (1, 'S1', 'A', NULL, 2), (2, 'S2', 'A', 1, NULL), (3, 'S3', 'A', NULL, NULL), (4, 'S4', 'A', 2, NULL);
INSERT INTO TORDENIA_SERIAL_NUMBER_LINK (SerialKey, BaseType, BaseEntry, BaseLine) VALUES (1, 'TORDENIA_PLHE', 5, 0), (2, 'TORDENIA_PLHE', 5, 0), (3, 'TORDENIA_PLHE', 5, 1), (4, 'TORDENIA_PLHE', 5, 0);
INSERT INTO ODLN (DocEntry, DocNum, CardCode, NumAtCard, DocDate, DocDueDate, U_TORDENIA_DR_IMSC, U_TORDENIA_MOV_TXT01, U_TORDENIA_MOV_TXT02, U_TORDENIA_MOV_TXT04, U_TORDENIA_MOV_TXT05)
  VALUES (9, 109, 'C1', 'PO-9', '2026-03-01', '2026-03-03', 'IM1', '1', '4.5', 'DHL', 'JD0001');";

        /// <summary>
        /// None of these folders is created here, so a test can check that a failing export never
        /// made them.
        /// </summary>
        private string m_db, m_out, m_cp;

        public PickListFileTests()
        {
            m_db = NewDataDir();
            RunInstaller();
            m_out = Path.Combine(Path.GetDirectoryName(m_db), "out");
            m_cp = Path.Combine(Path.GetDirectoryName(m_db), "cp");
            // IM_O_PTH receives the PCF, DSP and AWB files and IM_O_CP the serialisation file, as
            // the tests read them. The Data script runs in the same batch.
            Sql(m_db, $"UPDATE TORDENIA_CONFIG SET ConfigValue = '{m_out}' WHERE Code = 'IM_O_PTH'; UPDATE TORDENIA_CONFIG SET ConfigValue = '{m_cp}' WHERE Code = 'IM_O_CP';" + Data);
        }

        /// <summary>
        /// Single fails the test when the pattern matches no file or more than one, so each export
        /// must write exactly one file.
        /// </summary>
        private static XElement Read(string folder, string pattern) => XDocument.Load(Directory.GetFiles(folder, pattern).Single()).Root;

        /// <summary>
        /// A leaf child gives its text; a child with children gives their texts joined by ",". A
        /// serial list therefore becomes S1,S2,S3 within a "|"-joined line.
        /// </summary>
        private static string Values(XElement e) =>
            string.Join("|", e.Elements().Select(x => x.HasElements ? string.Join(",", x.Elements().Select(s => s.Value)) : x.Value));

        /// <summary>Monitor entry docEntry: status, type, document, file name, retries and the process types of its lines.</summary>
        private string Monitor(int docEntry) => (string)Sql(m_db, "SELECT m.InterfaceStatus || ' ' || m.InterfaceTypeCode || ' ' || m.LinkedDocEntry || ' ' || COALESCE(m.FileName, '')" +
            $" || ' ' || m.NumberOfRetries || ' ' || (SELECT GROUP_CONCAT(ProcessType, ',') FROM TORDENIA_INTF_MONITOR_LINE l WHERE l.DocEntry = m.DocEntry) FROM TORDENIA_INTF_MONITOR m WHERE m.DocEntry = {docEntry}");

        [Fact]
        public void PickListDespatchFilesMergeLinesWithTheirSerialsAndTrackColliFirst()
        {
            // PCF runs before any colli row exists for the pick list, so its tracking number comes
            // from the order's U_TORDENIA_MOV_TRAC and shippedBy is empty.
            Assert.Equal(0, Host.Program.PickList(new[] { "PCF", "5" }));
            XElement pcf = Read(m_out, "PCF_5_*.XML");
            Assert.Equal("TRAC1|", pcf.Element("despatchHeader").Element("trackingNumber").Value + "|" + pcf.Element("despatchHeader").Element("shippedBy").Value);

            using (var conn = Host.Program.OpenConnection())
            {
                // A colli row for pick list 5 and order 1 supplies the air-waybill number and
                // carrier that the DSP header then carries.
                var provider = new TordeniaMovPLCDProvider(conn);
                TordeniaMovPLCD colli = provider.GetNewBO();
                colli.PickListDocEntry = 5;
                colli.SalesOrderDocEntry = 1;
                colli.ColliID = "C-1";
                colli.Carrier = "UPS";
                colli.AWBNr = "AWB123";
                provider.AddBO(colli);
            }
            Assert.Equal(0, Host.Program.PickList(new[] { "DSP", "5" }));

            XElement dsp = Read(m_out, "DSP_5_*.XML");
            Assert.Equal("despatchConfirmation", dsp.Name.LocalName);
            // Dates are written as yyyyMMdd, so the due date 2026-03-02 appears as 20260302.
            Assert.Equal("PO-1|IM1|20260302|C1|5|2|20260302||||AWB123|UPS|text 1|||||||||", Values(dsp.Element("despatchHeader")));
            Assert.Equal(new[] { "10|1|A|PCS|3|||Item A||free A|S1,S2,S3", "20|1|B|BOX|6|B1|20270131|Item B|||" },
                dsp.Element("despatchLineList").Elements("despatchLine").Select(Values));
            // PCF and DSP share the same line list; only their headers differ.
            Assert.Equal(Values(dsp.Element("despatchLineList")), Values(pcf.Element("despatchLineList")));
            // The DSP export is this company's second monitor entry, after the PCF one. It ends OK
            // with one END_P line and no retries.
            Assert.Equal($"OK TORDENIA_PLHE 5 {Path.GetFileName(Directory.GetFiles(m_out, "DSP_5_*").Single())} 0 END_P", Monitor(2));
        }

        [Fact]
        public void AirWaybillFileHasTheDeliveryTextFieldsAndOneFixedLine()
        {
            // Awb returns 0 on success, as PickList does.
            Assert.Equal(0, Host.Program.Awb(new[] { "9" }));

            XElement awb = Read(m_out, "AWB_9_*.XML");
            Assert.Equal("PO-9|IM1|20260303|C1|9|1|20260303|JD0001|DHL", Values(awb.Element("despatchHeader")));
            // The delivery's TXT01, TXT05 and TXT02 values (1, JD0001, 4.5) appear among the fixed
            // carton values 53.0, 40.0 and 22.0.
            Assert.Equal("1|cm|kg|1|CARTON KL.|JD0001|53.0|40.0|22.0|4.5", Values(awb.Element("despatchLineList").Element("despatchLine")));
            // This entry is logged under type code 15 for delivery 9, not under a table name.
            Assert.Equal($"OK 15 9 {Path.GetFileName(Directory.GetFiles(m_out).Single())} 0 END_P", Monitor(1));
        }

        [Fact]
        public void SerialisationFileHasHeaderReferenceAndLinesFromTheView()
        {
            Assert.Equal(0, Host.Program.Serialisation(new[] { "5" }));

            // The serialisation file goes to the IM_O_CP folder, not the IM_O_PTH one.
            XElement order = Read(m_cp, "SER_5_*.XML").Element("WorkOrder");
            Assert.Equal("C1|Customer One", Values(order.Element("Header")));
            XElement reference = order.Element("Payload").Element("Reference");
            // Only the leaf children of Reference are compared: pick list 5, order number 101 and
            // customer reference PO-1.
            Assert.Equal("5|101|PO-1", string.Join("|", reference.Elements().Where(e => !e.HasElements).Select(e => e.Value)));
            Assert.Equal(new[] { "0|A|S1", "0|A|S2", "0|A|S4", "1|A|S3" }, reference.Elements("Line").Select(Values).OrderBy(v => v));
            Assert.Equal($"OK TORDENIA_PLHE 5 {Path.GetFileName(Directory.GetFiles(m_cp).Single())} 0 END_P", Monitor(1));
        }

        [Fact]
        public void RetryReusesTheLoggedFileNameAndLeavesTheFileAsItIs()
        {
            Host.Program.PickList(new[] { "DSP", "5" });
            string file = Directory.GetFiles(m_out).Single();
            // The content is replaced so that any rewrite of the file would show.
            File.WriteAllText(file, "first");

            using (var conn = Host.Program.OpenConnection())
                new PmxgeneralProviderQualeVik(conn).ExportDSPOrPCFFile(5, 1, "DSP", conn);

            // The same single file keeps its untouched content; the entry's retry count rises to 1
            // and it gains a second END_P line.
            Assert.Equal(file, Directory.GetFiles(m_out).Single());
            Assert.Equal("first", File.ReadAllText(file));
            Assert.Equal($"OK TORDENIA_PLHE 5 {Path.GetFileName(file)} 1 END_P,END_P", Monitor(1));
        }

        [Fact]
        public void MissingOutputConfigLeavesTheEntryInErrorAndAnEmptyViewRemovesIt()
        {
            // Without either path config the exports have no output folder to use.
            Sql(m_db, "DELETE FROM TORDENIA_CONFIG WHERE Code IN ('IM_O_PTH', 'IM_O_CP')");
            // Both entry points return 1 when the export fails.
            Assert.Equal(1, Host.Program.Awb(new[] { "9" }));
            Assert.Equal(1, Host.Program.Serialisation(new[] { "5" }));
            // Both entries stay in ER with one ER line, no file name and no retries.
            Assert.Equal("ER 15 9  0 ER", Monitor(1));
            Assert.Equal("ER TORDENIA_PLHE 5  0 ER", Monitor(2));
            // The AWB entry's message starts with the exception type, while the serialisation
            // entry stores only the exception's message text.
            Assert.StartsWith("System.NullReferenceException", (string)Sql(m_db, "SELECT Message FROM TORDENIA_INTF_MONITOR_LINE WHERE DocEntry = 1"));
            Assert.Equal("Object reference not set to an instance of an object", Sql(m_db, "SELECT Message FROM TORDENIA_INTF_MONITOR_LINE WHERE DocEntry = 2"));

            // With IM_O_CP restored, pick list 6, which has no data, gets past the path lookup.
            Sql(m_db, $"INSERT INTO TORDENIA_CONFIG VALUES ('IM_O_CP', 'Custom export path', 'CONVSTR', 'Y', '{m_cp}')");
            Assert.Equal(1, Host.Program.Serialisation(new[] { "6" }));
            // The run still returns 1, but its monitor entry is removed rather than left in ER.
            Assert.Equal(0L, Sql(m_db, "SELECT COUNT(*) FROM TORDENIA_INTF_MONITOR WHERE LinkedDocEntry = 6"));
            // No export ever created the IM_O_PTH folder, and the serialisation folder holds no
            // file.
            Assert.False(Directory.Exists(m_out));
            Assert.Empty(Directory.GetFiles(m_cp));
        }
    }
}
