/*
 * Exports despatch data from the database as XML files into the folder named by the IM_O_PTH
 * configuration entry, and logs each export in an interface monitor record. ExportDSPOrPCFFile and
 * ExportAWBFile run the same three transactions in order: create or reload the monitor, build and
 * write the file, then update or delete the monitor. They share the monitor object and an export
 * flag across those transactions through captured locals. The builders read header and line data
 * with the SQL from BuildQuery, merge pick list lines and attach their serial numbers, and
 * serialize an XmlDocument to UTF-8 bytes.
 */
using System;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.Providers;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.ObjectModel;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Collections;
using System.Xml;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Data.SqlClient;

namespace Fensanix.Sbo.Logex.QualeVik.Providers
{
    /// <summary>
    /// Provider that turns pick lists and deliveries into outgoing XML files. The class declares no
    /// instance fields of its own, and every export method works on the connection passed to it
    /// rather than on the inherited Connection.
    /// </summary>
    public class PmxgeneralProviderQualeVik : SboProvider
    {
        /// <summary>
        /// One logger shared by all instances. GetCurrentMethod runs inside the type initializer
        /// here, so DeclaringType is this class and log entries are tagged with it.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sets the inherited Connection; the export and builder methods below do not read it, they
        /// use their own conn argument.
        /// </summary>
        public PmxgeneralProviderQualeVik(TordeniaDbConnection conn)
        {
            this.Connection = conn;
        }

        /// <summary>
        /// Leaves Connection unset, which does not matter to the methods shown here because each of
        /// them takes its connection as an argument.
        /// </summary>
        public PmxgeneralProviderQualeVik()
        {
        }

        /// <summary>
        /// Exports one pick list as a DSP or PCF despatch file. Pass null for intfLogDocEntry on a
        /// first attempt so a new monitor record is added; pass an existing monitor entry to reload
        /// it, count one more retry and reuse the file name already stored on it. type only selects
        /// the file name prefix in CreateDSPOrPCFFile.
        /// </summary>
        public void ExportDSPOrPCFFile(Int32 pickListDocEntry, Int32? intfLogDocEntry, String type, TordeniaDbConnection conn)
        {
            // Built on the outer conn but used inside all three delegates, so the monitor is
            // added, loaded, updated or deleted through this one provider; connInDelegate serves
            // only the config, convertor and file-building reads.
            TordeniaInterfaceMonitorProvider intfMonProv = new TordeniaInterfaceMonitorProvider(conn);
            // Set by the first transaction and then read by the second and third through the
            // closure, so it carries status, file name, retry count and the added line from one
            // transaction to the next.
            TordeniaInterfaceMonitor intfMon = null;

            // First transaction: make sure a monitor record exists before any file work, so that a
            // later failure has a record to attach its error line to.
            conn.InvokeMethodInTransactionWithRetries<Boolean>(delegate (TordeniaDbConnection connInDelegate, object[] parameters)
            {
                //create new interface log
                if (intfLogDocEntry == null)
                {
                    // A new monitor starts in status VA, direction OUT, linked to the pick list
                    // entry; the second transaction moves it to OK or ER.
                    intfMon = intfMonProv.GetNewBO();
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.VA;
                    intfMon.Direction = TordeniaInterfaceMonitorDirection.OUT;
                    intfMon.InterfaceTypeCode = "TORDENIA_PLHE";
                    intfMon.LinkedDocEntry = pickListDocEntry;

                    intfMonProv.AddBO(intfMon);
                    // Writing DocEntry back into the captured parameter means that if this
                    // delegate runs a second time, it takes the reload branch instead of adding
                    // another monitor record.
                    intfLogDocEntry = intfMon.DocEntry;
                }
                else
                {
                    //record number of retries for error messages
                    intfMon = intfMonProv.GetBO(intfLogDocEntry.Value);
                    // The incremented count lives only on the loaded object until UpdateBO in the
                    // third transaction writes it; if the third transaction deletes the monitor
                    // instead, the count is not stored.
                    intfMon.NumberOfRetries++;
                }

                // The Boolean result only satisfies the generic signature; none of the three call
                // results is used.
                return true;
            });

            // Cleared in the second transaction when CreateDSPOrPCFFile reports nothing to export;
            // the third transaction then deletes the monitor instead of updating it.
            Boolean doExportDocument = true;
            // Second transaction: every failure inside the try is caught and turned into an ER
            // line on the monitor, so the delegate still returns normally and the third
            // transaction runs to store that error.
            conn.InvokeMethodInTransactionWithRetries<Boolean>(delegate (TordeniaDbConnection connInDelegate, object[] parameters)
            {
                try
                {
                    // The output folder comes from the IM_O_PTH config entry, passed through the
                    // convertor named by its ConvertorCode and then to text; it is read on every
                    // export, so a changed setting takes effect on the next call.
                    TordeniaConfig imagePath = new TordeniaConfigProvider(connInDelegate).GetBO("IM_O_PTH");
                    string pathValue = Convert.ToString(new TordeniaConvertorProvider(connInDelegate).GetConvertor(imagePath.ConvertorCode).ConvertStringToObject(imagePath.ConfigValue));

                    Byte[] fileBytes;
                    String fileName;

                    // On success fileBytes holds the whole XML document and fileName the generated
                    // name, for example DSP_ followed by the pick list entry, an underscore, 16
                    // digits of local time and .XML.
                    if (CreateDSPOrPCFFile(pickListDocEntry, type, out fileBytes, out fileName, connInDelegate))
                    {
                        // The first run stores the generated name on the monitor. A retry keeps
                        // the stored name, so it checks for and writes the same file instead of a
                        // new one with a later timestamp.
                        if (String.IsNullOrEmpty(intfMon.FileName))
                        {
                            intfMon.FileName = fileName;
                        }
                        else
                        {
                            fileName = intfMon.FileName;
                        }

                        // Directory.CreateDirectory does nothing when the folder already exists,
                        // so it can run on every export.
                        Directory.CreateDirectory(pathValue);
                        String fullPath = Path.Combine(pathValue, fileName);

                        // An existing target is left as it is, so a retry whose earlier run
                        // already produced the file does not write it again; this also keeps
                        // File.Move, which throws when the destination exists, from reaching that
                        // case.
                        if (!File.Exists(fullPath))
                        {
                            // Writing under a .tmp name first and renaming afterwards means the
                            // final name only appears once all bytes are on disk, so a process
                            // watching for that name does not pick up a half-written file.
                            // WriteAllBytes overwrites any .tmp left by an earlier failed attempt.
                            File.WriteAllBytes(fullPath + ".tmp", fileBytes);
                            File.Move(fullPath + ".tmp", fullPath);
                        }
                    }
                    else
                    {
                        // nothing to export, break the cycle
                        doExportDocument = false;
                    }

                    // Status OK and an END_P line are set even when doExportDocument was cleared;
                    // in that case the third transaction deletes the monitor anyway.
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.OK;
                    // These changes are made on the in-memory monitor only; they reach the
                    // database through UpdateBO in the third transaction.
                    TordeniaInterfaceMonitorLine line = intfMonProv.GetNewAddedLine(intfMon, true);
                    line.CreateDateTime = DateTime.Now;
                    line.ProcessType = TordeniaInterfaceMonitorProcessType.END_P;
                }
                catch (Exception ex)
                {
                    // The full exception goes both to the log and, through ex.ToString(), into the
                    // line message, which therefore includes type, message and stack trace.
                    s_log.Error("", ex);
                    // An ER status set here is written by the third transaction unless
                    // doExportDocument had already been cleared before the failure, in which case
                    // the monitor is deleted.
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.ER;
                    TordeniaInterfaceMonitorLine line = intfMonProv.GetNewAddedLine(intfMon, true);
                    line.CreateDateTime = DateTime.Now;
                    line.ProcessType = TordeniaInterfaceMonitorProcessType.ER;
                    line.Message = ex.ToString();
                }

                return true;
            });

            // Third transaction: persist the monitor with its new status, file name, retry count
            // and line, or delete it when there was nothing to export.
            conn.InvokeMethodInTransactionWithRetries<Boolean>(delegate (TordeniaDbConnection connInDelegate, object[] parameters)
            {
                if (doExportDocument)
                {
                    intfMonProv.UpdateBO(intfMon, false, false);
                }
                else
                {
                    intfMonProv.DeleteBO(intfMon);
                }

                return true;
            });
        }

        /// <summary>
        /// Same three-transaction flow as ExportDSPOrPCFFile, for a delivery document: the monitor
        /// is linked to the delivery entry, carries its own interface type code, and the file comes
        /// from CreateAWBFile. File name reuse, the .tmp write and the ER handling work the same
        /// way.
        /// </summary>
        public void ExportAWBFile(Int32 deliveryDocEntry, Int32? intfLogDocEntry, TordeniaDbConnection conn)
        {
            TordeniaInterfaceMonitorProvider intfMonProv = new TordeniaInterfaceMonitorProvider(conn);
            TordeniaInterfaceMonitor intfMon = null;

            conn.InvokeMethodInTransactionWithRetries<Boolean>(delegate (TordeniaDbConnection connInDelegate, object[] parameters)
            {
                //create new interface log
                if (intfLogDocEntry == null)
                {
                    intfMon = intfMonProv.GetNewBO();
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.VA;
                    intfMon.Direction = TordeniaInterfaceMonitorDirection.OUT;
                    // A type code different from the pick list export's, so monitors of the two
                    // exports can be told apart.
                    intfMon.InterfaceTypeCode = "15";
                    intfMon.LinkedDocEntry = deliveryDocEntry;

                    intfMonProv.AddBO(intfMon);
                    intfLogDocEntry = intfMon.DocEntry;
                }
                else
                {
                    //record number of retries for error messages
                    intfMon = intfMonProv.GetBO(intfLogDocEntry.Value);
                    // As in the pick list export, this count reaches the database only if the
                    // third transaction updates rather than deletes the monitor.
                    intfMon.NumberOfRetries++;
                }

                return true;
            });

            Boolean doExportDocument = true;
            conn.InvokeMethodInTransactionWithRetries<Boolean>(delegate (TordeniaDbConnection connInDelegate, object[] parameters)
            {
                try
                {
                    // Same output folder setting as the pick list export, so both kinds of file
                    // land in one directory.
                    TordeniaConfig imagePath = new TordeniaConfigProvider(connInDelegate).GetBO("IM_O_PTH");
                    string pathValue = Convert.ToString(new TordeniaConvertorProvider(connInDelegate).GetConvertor(imagePath.ConvertorCode).ConvertStringToObject(imagePath.ConfigValue));

                    Byte[] fileBytes;
                    String fileName;

                    // CreateAWBFile names the file AWB_ plus the delivery entry and the same
                    // 16-digit local timestamp.
                    if (CreateAWBFile(deliveryDocEntry, out fileBytes, out fileName, connInDelegate))
                    {
                        if (String.IsNullOrEmpty(intfMon.FileName))
                        {
                            intfMon.FileName = fileName;
                        }
                        else
                        {
                            fileName = intfMon.FileName;
                        }

                        Directory.CreateDirectory(pathValue);
                        String fullPath = Path.Combine(pathValue, fileName);

                        // Skipping an existing target keeps the following File.Move from throwing
                        // on a retry that already wrote the file.
                        if (!File.Exists(fullPath))
                        {
                            File.WriteAllBytes(fullPath + ".tmp", fileBytes);
                            File.Move(fullPath + ".tmp", fullPath);
                        }
                    }
                    else
                    {
                        // nothing to export, break the cycle
                        doExportDocument = false;
                    }

                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.OK;
                    TordeniaInterfaceMonitorLine line = intfMonProv.GetNewAddedLine(intfMon, true);
                    line.CreateDateTime = DateTime.Now;
                    line.ProcessType = TordeniaInterfaceMonitorProcessType.END_P;
                }
                catch (Exception ex)
                {
                    // Logged with an empty message text; the exception object carries the detail.
                    s_log.Error("", ex);
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.ER;
                    TordeniaInterfaceMonitorLine line = intfMonProv.GetNewAddedLine(intfMon, true);
                    line.CreateDateTime = DateTime.Now;
                    line.ProcessType = TordeniaInterfaceMonitorProcessType.ER;
                    line.Message = ex.ToString();
                }

                return true;
            });

            conn.InvokeMethodInTransactionWithRetries<Boolean>(delegate (TordeniaDbConnection connInDelegate, object[] parameters)
            {
                if (doExportDocument)
                {
                    // Writes the status, file name, retry count and the END_P or ER line set in
                    // the second transaction.
                    intfMonProv.UpdateBO(intfMon, false, false);
                }
                else
                {
                    intfMonProv.DeleteBO(intfMon);
                }

                return true;
            });
        }

        /// <summary>
        /// Groups the serial numbers linked to the pick list by base line and then by batch number.
        /// Serials with no item transactional info (ItriKey is null) or no batch number go under
        /// the empty-string batch key. Serials with no base line are left out.
        /// </summary>
        private TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> GetSerialNumbersByLineNumAndBatchNr(Int32 docEntry, TordeniaDbConnection conn)
        {
            TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> dicSerials = new TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>>();
            TordeniaSerialNumberLinkToDocumentProvider lnsProv = new TordeniaSerialNumberLinkToDocumentProvider(conn);
            // Reads every serial number linked to the pick list under the TORDENIA_PLHE document
            // type, the same code the DSP/PCF monitor uses; a null list leaves the result empty.
            Collection<SerialNumberInfo> serialNumbersForBatchNr = lnsProv.GetSerialNumbersInfoLinkedToDocument("TORDENIA_PLHE", docEntry, null).FullList;

            if (serialNumbersForBatchNr != null)
            {
                foreach (SerialNumberInfo nfo in serialNumbersForBatchNr)
                {
                    if (nfo.BaseLine != null)
                    {
                        // The inner dictionary for a base line is created the first time that line
                        // is seen, so later serials of the same line share it.
                        if (!dicSerials.ContainsKey(nfo.BaseLine.Value))
                        {
                            dicSerials.Add(nfo.BaseLine.Value, new TordeniaDictionary<string, Collection<SerialNumberInfo>>());
                        }

                        // Serials without a batch number, with or without a transactional key,
                        // go under the empty-string bucket, where CreateDSPOrPCFFile looks them up.
                        if (nfo.ItriKey == null || String.IsNullOrEmpty(nfo.BatchNumber))
                        {
                            if (!dicSerials[nfo.BaseLine.Value].ContainsKey(String.Empty))
                            {
                                dicSerials[nfo.BaseLine.Value][String.Empty] = new Collection<SerialNumberInfo>();
                            }

                            dicSerials[nfo.BaseLine.Value][String.Empty].Add(nfo);
                        }
                        else
                        {
                            if (!dicSerials[nfo.BaseLine.Value].ContainsKey(nfo.BatchNumber))
                            {
                                dicSerials[nfo.BaseLine.Value][nfo.BatchNumber] = new Collection<SerialNumberInfo>();
                            }

                            dicSerials[nfo.BaseLine.Value][nfo.BatchNumber].Add(nfo);
                        }
                    }
                }
            }

            // Empty when no serials are linked; the caller checks ContainsKey at both levels
            // before indexing.
            return dicSerials;
        }

        /// <summary>
        /// Builds the despatch XML for one pick list: header values from the first order row and
        /// TORDENIA_MOV_PLCD, lines merged by a text key with summed quantities, each followed by
        /// the serial numbers found for its line and batch. Returns true with fileBytes and
        /// fileName set; exceptions propagate to ExportDSPOrPCFFile, which records them.
        /// </summary>
        private Boolean CreateDSPOrPCFFile(Int32 pickListDocEntry, String type, out Byte[] fileBytes, out String fileName, TordeniaDbConnection conn)
        {
            // Assigned first because C# requires out parameters to be set before the method
            // returns.
            fileBytes = null;
            fileName = null;

            TordeniaDictionary<int, TordeniaDictionary<string, Collection<SerialNumberInfo>>> dicSerials = GetSerialNumbersByLineNumAndBatchNr(pickListDocEntry, conn);
            // Maps the same line key used in dicPickListLines to the serial numbers printed under
            // that line; filled while the line rows are read.
            TordeniaDictionary<string, Collection<string>> dicSerialsNumbers = new TordeniaDictionary<string, Collection<string>>();

            // Holds the header fields and every U_ column of the header row; DocEntry and DocNum
            // are both set to the pick list entry.
            SboSalesDeliveryData pickListData = new SboSalesDeliveryData();

            var sbQry = BuildQuery.GetAdditionalInfo(pickListDocEntry, conn.DbCultureInfo);
            // Defaults kept when TORDENIA_MOV_PLCD has no row for the pick list; otherwise only
            // the first row's AWBNr and Carrier are read.
            String awb = "";
            String carrierName = "";
            using (var reader = SboRecordsetHelper.RunQuery(s_log, sbQry, conn))
            {
                if (!reader.EoF)
                {
                    awb = reader.GetTypedValue<string>("AWBNr");
                    carrierName = reader.GetTypedValue<string>("Carrier");
                }
            }

            sbQry = BuildQuery.GetSboSalesOrderHeader(pickListDocEntry, conn.DbCultureInfo);
            // The header query returns one row per pick list line joined to its ORDR row; the
            // reader is used at its first row, so the header values come from whichever row the
            // database returns first.
            using (var reader = SboRecordsetHelper.RunQuery(s_log, sbQry, conn))
            {
                pickListData.DocEntry = pickListDocEntry;
                pickListData.DocNum = pickListDocEntry;
                pickListData.CardCode = reader.GetTypedValue<string>("CardCode");
                pickListData.CardName = reader.GetTypedValue<string>("CardName");
                pickListData.NumAtCard = reader.GetTypedValue<string>("NumAtCard");
                pickListData.DocDueDate = reader.GetTypedValue<System.DateTime>("DocDueDate");
                pickListData.DocDate = reader.GetTypedValue<System.DateTime>("DocDate");
                // Every column that starts with "U_" is copied into UserFields. The lookups below
                // need U_TORDENIA_DR_IMSC, U_TORDENIA_DR_COLLI, U_TORDENIA_DR_NAM2 and the others to be present
                // in the order table. Add would throw if a name came back twice.
                for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                {
                    String fieldName = reader.GetFieldName(fieldIndex);
                    if (fieldName.StartsWith("U_")) {
                        pickListData.UserFields.Add(fieldName, reader[fieldIndex]);
                    }
                }
            }

            //Create XML here
            switch (type.ToString())
            {
                case "DSP":
                    // The format yyyyMMddHHmmssff gives 16 digits of local time down to hundredths
                    // of a second, so two exports of one pick list in the same hundredth would get
                    // the same name.
                    fileName = String.Format("DSP_{0}_{1:yyyyMMddHHmmssff}.XML", pickListDocEntry, DateTime.Now);
                    break;
                // Only the prefix differs between DSP and PCF; any other type value matches
                // neither case and leaves fileName null.
                case "PCF":
                    fileName = String.Format("PCF_{0}_{1:yyyyMMddHHmmssff}.XML", pickListDocEntry, DateTime.Now);
                    break;
            }
            // The document is built in memory: a despatchConfirmation root holding one
            // despatchHeader and one despatchLineList, with elements appended in the order they
            // appear in the file.
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmldecl);
            XmlElement xmlElement = xmlDoc.CreateElement("despatchConfirmation");
            xmlDoc.AppendChild(xmlElement);

            XmlElement content = xmlDoc.CreateElement("despatchHeader");
            xmlElement.AppendChild(content);

            XmlElement xmlField = xmlDoc.CreateElement("orderNumber");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.NumAtCard));

            xmlField = xmlDoc.CreateElement("localPrincipalID");
            content.AppendChild(xmlField);
            // Convert.ToString turns a DBNull or null user field value into empty element text.
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_DR_IMSC"])));

            xmlField = xmlDoc.CreateElement("scheduledDeliveryDate");
            content.AppendChild(xmlField);
            // The despatchDate element further down is filled from the same DocDueDate value, also
            // as yyyyMMdd.
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.DocDueDate.ToString(Definitions.DATE_FORMAT)));

            xmlField = xmlDoc.CreateElement("shipToCustomerNumber");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.CardCode));

            xmlField = xmlDoc.CreateElement("deliveryNoteNumber");
            content.AppendChild(xmlField);
            // deliveryNoteNumber carries the pick list entry itself, as text.
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListDocEntry)));

            xmlField = xmlDoc.CreateElement("numberOfPackages");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_DR_COLLI"])));

            xmlField = xmlDoc.CreateElement("despatchDate");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.DocDueDate.ToString(Definitions.DATE_FORMAT)));

            xmlField = xmlDoc.CreateElement("name2");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_DR_NAM2"])));

            xmlField = xmlDoc.CreateElement("address2");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_DR_ADR2"])));

            xmlField = xmlDoc.CreateElement("extraRemarks");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_DR_EREM"])));

            xmlField = xmlDoc.CreateElement("trackingNumber");
            content.AppendChild(xmlField);
            // The AWB number from TORDENIA_MOV_PLCD takes priority. The U_TORDENIA_MOV_TRAC user field is
            // used only when that number is null or empty.
            xmlField.AppendChild(xmlDoc.CreateTextNode(string.IsNullOrEmpty(awb) ? Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TRAC"]) : awb));

            xmlField = xmlDoc.CreateElement("shippedBy");
            content.AppendChild(xmlField);
            // Empty when TORDENIA_MOV_PLCD had no row for the pick list.
            xmlField.AppendChild(xmlDoc.CreateTextNode(carrierName));

            xmlField = xmlDoc.CreateElement("TextField1");
            content.AppendChild(xmlField);
            // The ten TextField elements map one to one onto U_TORDENIA_MOV_TXT01 to
            // U_TORDENIA_MOV_TXT10 of the header row.
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT01"])));

            xmlField = xmlDoc.CreateElement("TextField2");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT02"])));

            xmlField = xmlDoc.CreateElement("TextField3");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT03"])));

            xmlField = xmlDoc.CreateElement("TextField4");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT04"])));

            xmlField = xmlDoc.CreateElement("TextField5");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT05"])));

            xmlField = xmlDoc.CreateElement("TextField6");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT06"])));

            xmlField = xmlDoc.CreateElement("TextField7");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT07"])));

            xmlField = xmlDoc.CreateElement("TextField8");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT08"])));

            xmlField = xmlDoc.CreateElement("TextField9");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT09"])));

            xmlField = xmlDoc.CreateElement("TextField10");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT10"])));

            // despatchLineList is appended to the root after despatchHeader, so it follows the
            // header in the file.
            XmlElement lines = xmlDoc.CreateElement("despatchLineList");
            xmlElement.AppendChild(lines);
            //start line reading
            TordeniaSortedDictionary<String, SboSalesDeliveryLineData> dicPickListLines = new TordeniaSortedDictionary<string, SboSalesDeliveryLineData>();

            // Rows arrive already summed per SQL group; the loop merges them again by a coarser
            // text key built from each row.
            sbQry = BuildQuery.GetSboPickListLines(pickListDocEntry, conn.DbCultureInfo);
            using (var reader = SboRecordsetHelper.RunQuery(s_log, sbQry, conn))
            {
                // The reader starts on the first row and MoveNext at the end of the body advances
                // it; an empty result leaves despatchLineList with no lines.
                while (!reader.EoF)
                {
                    String var_ItemCode = reader.GetTypedValue<string>("ItemCode");
                    String var_Description = reader.GetTypedValue<string>("Dscription");
                    String var_BatchNumber = reader.GetTypedValue<string>("BatchNumber");
                    DateTime? var_BestBeforeDate = reader.GetTypedValue<DateTime?>("BestBeforeDate");
                    String var_SupplierPalletId = reader.GetTypedValue<string>("SupplierLogisticUnitID");
                    Double var_Quantity = reader.GetTypedValue<double>("Quantity");
                    Int32 var_LineNum = reader.GetTypedValue<int>("LineNum");
                    Int32? destLUID = reader.GetTypedValue<int?>("DestLogUnitIdentKey");
                    // Read with Convert.ToString so a DBNull value becomes an empty string.
                    String var_SalesLineNum = Convert.ToString(reader["U_TORDENIA_DR_SAL_LINENUM"]);
                    String var_BatOrSerialLineNum = Convert.ToString(reader["U_TORDENIA_DR_BAT_LINENUM"]);
                    String var_Uom = reader.GetTypedValue<string>("Uom");
                    String var_FreeTxt = Convert.ToString(reader["FreeTxt"]);

                    // Rows share a key only when description, best-before date as yyyyMMdd, batch,
                    // sales line number, batch line number and supplier pallet ID all match;
                    // NO_SERIAL is fixed text. String.Format renders null as empty, so a null
                    // batch and an empty one give the same key. Example: description Widget, no
                    // date, batch B7, line numbers 3 and 1, pallet P9 give
                    // Widget//B7/NO_SERIAL/3/1/P9.
                    String key = string.Format("{0}/{1}/{2}/{3}/{4}/{5}/{6}", var_Description, (var_BestBeforeDate == null ? "" : var_BestBeforeDate.Value.ToString(Definitions.DATE_FORMAT)), var_BatchNumber, "NO_SERIAL", var_SalesLineNum, var_BatOrSerialLineNum, var_SupplierPalletId);

                    SboSalesDeliveryLineData val;
                    // The first row for a key fixes ItemCode, Uom, LineNr and FreeText; later rows
                    // with that key only add their quantity, so rows of 30 and 12 give one line of
                    // 42.
                    if (!dicPickListLines.TryGetValue(key, out val))
                    {
                        val = new SboSalesDeliveryLineData();
                        val.ItemCode = var_ItemCode;
                        val.ItemDescr = var_Description;
                        // Stored as the boxed DateTime?, so the expiryDate step below sees either
                        // a DateTime or null.
                        val.UserFields["U_TORDENIA_BBDT"] = var_BestBeforeDate;
                        val.UserFields["U_TORDENIA_BATC"] = var_BatchNumber;
                        val.UserFields["U_TORDENIA_SPNR"] = var_SupplierPalletId;
                        val.UserFields["U_TORDENIA_DR_BAT_LINENUM"] = var_BatOrSerialLineNum;
                        val.UserFields["U_TORDENIA_DR_SAL_LINENUM"] = var_SalesLineNum;
                        val.Quantity = var_Quantity;
                        val.Uom = var_Uom;
                        val.LineNr = var_LineNum;
                        val.FreeText = var_FreeTxt;

                        dicPickListLines.Add(key, val);
                    }
                    else
                    {
                        val.Quantity += var_Quantity;
                    }

                    //get the serial number that need to be printed on that Delivery Note Line
                    var_BatchNumber = string.IsNullOrEmpty(var_BatchNumber) ? string.Empty : var_BatchNumber;
                    Collection<string> serialNumbers;
                    // The pick list LineNum is matched against the serial link's BaseLine, and a
                    // null batch is looked up in the empty-string bucket. A serial is skipped only
                    // when both it and this row have a logistic unit key and the two differ. Rows
                    // after the first for a key add only serial numbers not yet in the list.
                    if (dicSerialsNumbers.TryGetValue(key, out serialNumbers))
                    {
                        if (dicSerials.ContainsKey(var_LineNum) && dicSerials[var_LineNum].ContainsKey(var_BatchNumber))
                        {
                            foreach (SerialNumberInfo info in dicSerials[var_LineNum][var_BatchNumber])
                            {
                                if (info.LUID != null && destLUID != null)
                                {
                                    if (info.LUID.Value != destLUID.Value)
                                    {
                                        continue;
                                    }
                                }
                                if (!serialNumbers.Contains(info.SerialNumber))
                                {
                                    serialNumbers.Add(info.SerialNumber);
                                }
                            }
                        }
                    }
                    else
                    {
                        // For the first row of a key the serials are added without a duplicate
                        // check. Example: destLUID 7 with serials S1 on unit 7, S2 on unit 8 and
                        // S3 with no unit gives S1 and S3.
                        serialNumbers = new Collection<string>();
                        var_BatchNumber = string.IsNullOrEmpty(var_BatchNumber) ? string.Empty : var_BatchNumber;
                        if (dicSerials.ContainsKey(var_LineNum) && dicSerials[var_LineNum].ContainsKey(var_BatchNumber))
                        {
                            foreach (SerialNumberInfo info in dicSerials[var_LineNum][var_BatchNumber])
                            {
                                if (info.LUID != null && destLUID != null)
                                {
                                    if (info.LUID.Value != destLUID.Value)
                                    {
                                        continue;
                                    }
                                }
                                serialNumbers.Add(info.SerialNumber);
                            }
                        }
                        // Added even when empty, so every line key has an entry by the time the
                        // XML lines are written.
                        dicSerialsNumbers.Add(key, serialNumbers);
                    }


                    reader.MoveNext();
                }
            }

            // Lines are written in the order dicPickListLines enumerates its keys.
            foreach (String key in dicPickListLines.Keys)
            {
                SboSalesDeliveryLineData val = dicPickListLines[key];
                XmlElement var_lines = xmlDoc.CreateElement("despatchLine");
                lines.AppendChild(var_lines);

                XmlElement var_fields = xmlDoc.CreateElement("orderLineNumber");
                var_lines.AppendChild(var_fields);
                // orderLineNumber and batchLineNumber carry the RDR1 user fields read per row,
                // already converted to strings.
                var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(val.UserFields["U_TORDENIA_DR_SAL_LINENUM"])));

                var_fields = xmlDoc.CreateElement("batchLineNumber");
                var_lines.AppendChild(var_fields);
                var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString((val.UserFields["U_TORDENIA_DR_BAT_LINENUM"]))));

                var_fields = xmlDoc.CreateElement("sku");
                var_lines.AppendChild(var_fields);
                var_fields.AppendChild(xmlDoc.CreateTextNode(val.ItemCode));

                var_fields = xmlDoc.CreateElement("uom");
                var_lines.AppendChild(var_fields);
                var_fields.AppendChild(xmlDoc.CreateTextNode(val.Uom));

                var_fields = xmlDoc.CreateElement("quantity");
                var_lines.AppendChild(var_fields);
                // The quantity is written in the XML invariant format, whatever the database culture.
                var_fields.AppendChild(xmlDoc.CreateTextNode(XmlConvert.ToString(val.Quantity)));

                var_fields = xmlDoc.CreateElement("batch");
                var_lines.AppendChild(var_fields);
                var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(val.UserFields["U_TORDENIA_BATC"])));

                var_fields = xmlDoc.CreateElement("expiryDate");
                var_lines.AppendChild(var_fields);
                // A DateTime is written as yyyyMMdd. A non-empty string must already parse as
                // yyyyMMdd and is rewritten in the same format, so a malformed one throws
                // FormatException. Anything else, including null, goes through Convert.ToString,
                // which gives empty text for null.
                if (val.UserFields["U_TORDENIA_BBDT"] is DateTime)
                {
                    var_fields.AppendChild(xmlDoc.CreateTextNode(((DateTime)val.UserFields["U_TORDENIA_BBDT"]).ToString(Definitions.DATE_FORMAT)));
                }
                else if (!String.IsNullOrEmpty(val.UserFields["U_TORDENIA_BBDT"] as string))
                {
                    var_fields.AppendChild(xmlDoc.CreateTextNode(DateTime.ParseExact(val.UserFields["U_TORDENIA_BBDT"] as string, Definitions.DATE_FORMAT, null).ToString(Definitions.DATE_FORMAT)));
                }
                else
                {
                    var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(val.UserFields["U_TORDENIA_BBDT"])));
                }

                var_fields = xmlDoc.CreateElement("itemDescription");
                var_lines.AppendChild(var_fields);
                var_fields.AppendChild(xmlDoc.CreateTextNode(val.ItemDescr));

                var_fields = xmlDoc.CreateElement("supplierPalletID");
                var_lines.AppendChild(var_fields);
                // A null pallet ID from the LEFT JOIN to TORDENIA_LUID becomes empty text.
                var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(val.UserFields["U_TORDENIA_SPNR"])));

                var_fields = xmlDoc.CreateElement("FreeTxt");
                var_lines.AppendChild(var_fields);
                var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(val.FreeText)));

                // SerialNumberList is written for every line, empty when no serials matched.
                XmlElement var_SerialNumberList = xmlDoc.CreateElement("SerialNumberList");
                var_lines.AppendChild(var_SerialNumberList);
                if (dicSerialsNumbers.ContainsKey(key))
                {
                    foreach (String serialNumber in dicSerialsNumbers[key])
                    {
                        var_fields = xmlDoc.CreateElement("SerialNumber");
                        var_SerialNumberList.AppendChild(var_fields);
                        var_fields.AppendChild(xmlDoc.CreateTextNode(serialNumber));
                    }
                }
            }
            //End line reading

            MemoryStream ms = new MemoryStream(1024 * 16);
            // The declaration says UTF-8 and the writer encodes as UTF-8, so the bytes match the
            // declaration; Flush pushes buffered output into the stream before ToArray reads it.
            XmlTextWriter wr = new XmlTextWriter(ms, Encoding.UTF8);
            xmlDoc.Save(wr);
            wr.Flush();
            // ToArray copies only the bytes written, not the 16 KB starting capacity of the
            // stream.
            fileBytes = ms.ToArray();
            return true;
        }

        /// <summary>
        /// Builds the air-waybill XML for a delivery. It always writes one despatchLine with fixed
        /// values: a single carton of 53.0 by 40.0 by 22.0 cm, with kg as the weight unit. Weight,
        /// packages, carrier and tracking all come from U_TORDENIA_MOV_TXT user fields on the delivery
        /// header.
        /// </summary>
        private Boolean CreateAWBFile(Int32 deliveryDocEntry, out Byte[] fileBytes, out String fileName, TordeniaDbConnection conn)
        {
            fileBytes = null;
            fileName = null;

            SboSalesDeliveryData pickListData = new SboSalesDeliveryData();

            // Reads all ODLN columns of the delivery; the U_ columns copied below feed Packages,
            // trackingNumber, shippedBy and weight.
            var sbQry = BuildQuery.GetSboSalesDeliveryNoteHeader(deliveryDocEntry, conn.DbCultureInfo);
            using (var reader = SboRecordsetHelper.RunQuery(s_log, sbQry, conn))
            {
                pickListData.DocEntry = deliveryDocEntry;
                pickListData.DocNum = deliveryDocEntry;
                pickListData.CardCode = reader.GetTypedValue<string>("CardCode");
                pickListData.CardName = reader.GetTypedValue<string>("CardName");
                pickListData.NumAtCard = reader.GetTypedValue<string>("NumAtCard");
                pickListData.DocDueDate = reader.GetTypedValue<System.DateTime>("DocDueDate");
                pickListData.DocDate = reader.GetTypedValue<System.DateTime>("DocDate");
                // Same copy loop as in the pick list header: every U_ column goes into UserFields
                // by its name.
                for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                {
                    String fieldName = reader.GetFieldName(fieldIndex);
                    if (fieldName.StartsWith("U_")) {
                        pickListData.UserFields.Add(fieldName, reader[fieldIndex]);
                    }
                }
            }

            //Create XML here
            fileName = String.Format("AWB_{0}_{1:yyyyMMddHHmmssff}.XML", deliveryDocEntry, DateTime.Now);
            // The root element despatchConfirmationAWB sets this file apart from the
            // despatchConfirmation root of the DSP and PCF files.
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmldecl);
            XmlElement xmlElement = xmlDoc.CreateElement("despatchConfirmationAWB");
            xmlDoc.AppendChild(xmlElement);

            XmlElement content = xmlDoc.CreateElement("despatchHeader");
            xmlElement.AppendChild(content);

            XmlElement xmlField = xmlDoc.CreateElement("orderNumber");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.NumAtCard));

            xmlField = xmlDoc.CreateElement("localPrincipalID");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_DR_IMSC"])));

            xmlField = xmlDoc.CreateElement("scheduledDeliveryDate");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.DocDueDate.ToString(Definitions.DATE_FORMAT)));

            xmlField = xmlDoc.CreateElement("shipToCustomerNumber");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.CardCode));

            xmlField = xmlDoc.CreateElement("deliveryNoteNumber");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(deliveryDocEntry)));

            xmlField = xmlDoc.CreateElement("Packages");
            content.AppendChild(xmlField);
            // Packages in the header comes from TXT01, while numberOfPackages on the line below is
            // fixed at 1.
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT01"])));

            xmlField = xmlDoc.CreateElement("despatchDate");
            content.AppendChild(xmlField);
            xmlField.AppendChild(xmlDoc.CreateTextNode(pickListData.DocDueDate.ToString(Definitions.DATE_FORMAT)));

            xmlField = xmlDoc.CreateElement("trackingNumber");
            content.AppendChild(xmlField);
            // TXT05 fills both trackingNumber here and packageTrackingNumber on the line.
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT05"])));

            xmlField = xmlDoc.CreateElement("shippedBy");
            content.AppendChild(xmlField);
            // shippedBy comes from TXT04 of the delivery, not from TORDENIA_MOV_PLCD as in the
            // pick list export.
            xmlField.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT04"])));

            XmlElement lines = xmlDoc.CreateElement("despatchLineList");
            xmlElement.AppendChild(lines);

            XmlElement var_lines = xmlDoc.CreateElement("despatchLine");
            lines.AppendChild(var_lines);

            XmlElement var_fields = xmlDoc.CreateElement("orderLineNumber");
            var_lines.AppendChild(var_fields);
            // The single line has fixed text values; only packageTrackingNumber and weight change
            // per delivery.
            var_fields.AppendChild(xmlDoc.CreateTextNode("1"));

            var_fields = xmlDoc.CreateElement("UOM");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode("cm"));

            var_fields = xmlDoc.CreateElement("UOMWeight");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode("kg"));

            var_fields = xmlDoc.CreateElement("numberOfPackages");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode("1"));

            var_fields = xmlDoc.CreateElement("packaging");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode("CARTON KL."));

            var_fields = xmlDoc.CreateElement("packageTrackingNumber");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT05"])));

            var_fields = xmlDoc.CreateElement("length");
            var_lines.AppendChild(var_fields);
            // Written as fixed strings rather than formatted numbers, so no culture setting
            // changes them.
            var_fields.AppendChild(xmlDoc.CreateTextNode("53.0"));

            var_fields = xmlDoc.CreateElement("width");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode("40.0"));

            var_fields = xmlDoc.CreateElement("height");
            var_lines.AppendChild(var_fields);
            var_fields.AppendChild(xmlDoc.CreateTextNode("22.0"));

            var_fields = xmlDoc.CreateElement("weight");
            var_lines.AppendChild(var_fields);
            // Weight is copied as the raw user field text, in whatever form it was stored; its
            // unit is the fixed kg above.
            var_fields.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(pickListData.UserFields["U_TORDENIA_MOV_TXT02"])));

            MemoryStream ms = new MemoryStream(1024 * 16);
            XmlTextWriter wr = new XmlTextWriter(ms, Encoding.UTF8);
            xmlDoc.Save(wr);
            wr.Flush();
            fileBytes = ms.ToArray();
            return true;
        }

        private static class Definitions
        {
            /// <summary>
            /// Format for every date written to the XML and for the best-before part of the line
            /// key; the expiryDate step also parses string values with it.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";
            public const string SUPPLIER_PALLET_ID = "supplierPalletID";
        }

        /// <summary>
        /// Builds SQL text for the reads above. Each method escapes table and column names through
        /// SqlCommandHelper and formats the document entry with the connection's culture, returning
        /// one SELECT statement as a string for SboRecordsetHelper.RunQuery.
        /// </summary>
        private class BuildQuery
        {
            public static String GetAdditionalInfo(Int32 pickListDocEntry, System.Globalization.CultureInfo cultInfo)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("SELECT {0}.*", SqlCommandHelper.EscapeTableName("TORDENIA_MOV_PLCD"));
                // WITH(NOLOCK) is a SQL Server table hint that reads without shared locks, so rows
                // of transactions not yet committed can be seen.
                sb.AppendFormat("\r\nFROM {0} WITH(NOLOCK)", SqlCommandHelper.EscapeTableName("TORDENIA_MOV_PLCD"));
                sb.AppendFormat("\r\nWHERE {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MOV_PLCD", "PickListDocEntry"), SqlCommandHelper.FormatAndEscapeColumnValue(pickListDocEntry, cultInfo));
                return sb.ToString();
            }

            /// <summary>
            /// One row per pick list line: TORDENIA_PLLI joins TORDENIA_PLPL by base entry and
            /// line, then ORDR by entry and object type, then OCRD; RDR12 and OCPR are LEFT JOINs,
            /// so a missing row there only leaves their columns NULL.
            /// </summary>
            public static String GetSboSalesOrderHeader(Int32 pickListDocEntry, System.Globalization.CultureInfo cultInfo)
            {
                var sb = new StringBuilder();
                // ORDR.* brings all ORDR columns, including the U_ user fields the header XML
                // reads.
                sb.AppendFormat("SELECT {0}.*", SqlCommandHelper.EscapeTableName("ORDR"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "StreetB"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "StreetS"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "StreetNoB"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "StreetNoS"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "CityB"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "CityS"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "ZipCodeB"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "ZipCodeS"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "CountryB"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "CountryS"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "GlbLocNumB"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR12", "GlbLocNumS"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("OCRD", "GlblLocNum"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("OCPR", "CntctCode"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("OCPR", "Name"));
                sb.AppendFormat("\r\nFROM {0}", SqlCommandHelper.EscapeTableName("TORDENIA_PLLI"));
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("TORDENIA_PLPL"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "BaseEntry"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "LineNum"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "BaseLine"));
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("ORDR"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("ORDR", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "BaseEntry"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("ORDR", "ObjType"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "BaseType"));
                // The INNER JOIN to OCRD drops the row when the ORDR CardCode has no OCRD match,
                // which leaves the reader empty.
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("OCRD"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("OCRD", "CardCode"), SqlCommandHelper.EscapeTableColumnName("ORDR", "CardCode"));
                sb.AppendFormat("\r\n LEFT JOIN {0}", SqlCommandHelper.EscapeTableName("RDR12"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("RDR12", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("ORDR", "DocEntry"));
                sb.AppendFormat("\r\n LEFT JOIN {0}", SqlCommandHelper.EscapeTableName("OCPR"));
                sb.AppendFormat(" ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("OCPR", "CntctCode"), SqlCommandHelper.EscapeTableColumnName("ORDR", "CntctCode"));
                sb.AppendFormat("\r\nWHERE {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "DocEntry"), SqlCommandHelper.FormatAndEscapeColumnValue(pickListDocEntry, cultInfo));
                return sb.ToString();
            }

            /// <summary>
            /// Reads moved quantities per pick list line with batch, best-before date and supplier
            /// unit data; rows are grouped on every selected column except Quantity.
            /// </summary>
            public static String GetSboPickListLines(Int32 pickListDocEntry, System.Globalization.CultureInfo cultInfo)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("SELECT {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "ItemCode"));
                // QuantityPerUom is in the GROUP BY, so it can multiply the summed quantity: move
                // lines of 3 and 2 with QuantityPerUom 6 give 30.
                sb.AppendFormat(", SUM({0}) * {1} AS {2}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "Quantity"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "QuantityPerUom"), SqlCommandHelper.EscapeColumnName("Quantity"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "DestLogUnitIdentKey"));
                // DestQualityStatusCode and InternalBatchNumber are grouped on but are not part of
                // the C# line key, so rows differing only in them are merged and summed again in
                // CreateDSPOrPCFFile.
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "DestQualityStatusCode"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "Uom"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "Dscription"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "BatchNumber"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "InternalBatchNumber"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "BestBeforeDate"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "DocEntry"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "LineNum"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_LUID", "SupplierLogisticUnitID"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR1", "U_TORDENIA_DR_BAT_LINENUM"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR1", "U_TORDENIA_DR_SAL_LINENUM"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR1", "FreeTxt"));
                sb.AppendFormat("\r\nFROM {0}", SqlCommandHelper.EscapeTableName("TORDENIA_PLLI"));
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("TORDENIA_PLPL"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "BaseEntry"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "LineNum"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "BaseLine"));
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("RDR1"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("RDR1", "DocEntry"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "BaseEntry"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("RDR1", "ObjType"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "BaseType"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("RDR1", "LineNum"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLPL", "BaseLine"));
                // The inner join to TORDENIA_LPLM and TORDENIA_MVLI means only pick list lines that already
                // have move lines are exported.
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("TORDENIA_LPLM"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_LPLM", "PickListDocEntry"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "DocEntry"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_LPLM", "PickListLineNum"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "LineNum"));
                sb.AppendFormat("\r\n INNER JOIN {0}", SqlCommandHelper.EscapeTableName("TORDENIA_MVLI"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_LPLM", "MoveDocEntry"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "DocEntry"));
                sb.AppendFormat("\r\n AND {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_LPLM", "MoveLineNum"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "LineNum"));
                // TORDENIA_ITRI and TORDENIA_LUID are LEFT JOINs, so move lines without batch data
                // or a destination unit still appear, with NULL BatchNumber, BestBeforeDate or
                // SupplierLogisticUnitID.
                sb.AppendFormat("\r\n LEFT JOIN {0}", SqlCommandHelper.EscapeTableName("TORDENIA_ITRI"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "ItemTransactionalInfoKey"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "InternalKey"));
                sb.AppendFormat("\r\n LEFT JOIN {0}", SqlCommandHelper.EscapeTableName("TORDENIA_LUID"));
                sb.AppendFormat("\r\n ON {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "DestLogUnitIdentKey"), SqlCommandHelper.EscapeTableColumnName("TORDENIA_LUID", "InternalKey"));
                sb.AppendFormat("\r\nWHERE {0} = {1}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "DocEntry"), SqlCommandHelper.FormatAndEscapeColumnValue(pickListDocEntry, cultInfo));
                sb.AppendFormat("\r\n GROUP BY {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "ItemCode"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "QuantityPerUom"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "DestLogUnitIdentKey"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "DestQualityStatusCode"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "Uom"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_MVLI", "Dscription"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "BatchNumber"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "InternalBatchNumber"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_ITRI", "BestBeforeDate"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "DocEntry"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "LineNum"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_LUID", "SupplierLogisticUnitID"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR1", "U_TORDENIA_DR_BAT_LINENUM"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR1", "U_TORDENIA_DR_SAL_LINENUM"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("RDR1", "FreeTxt"));
                // Rows come back ordered by pick list entry and line number.
                sb.AppendFormat("\r\n ORDER BY {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "DocEntry"));
                sb.AppendFormat(", {0}", SqlCommandHelper.EscapeTableColumnName("TORDENIA_PLLI", "LineNum"));

                return sb.ToString();
            }

            /// <summary>
            /// Selects all ODLN columns of one delivery.
            /// </summary>
            public static String GetSboSalesDeliveryNoteHeader(Int32 deliveryDocEntry, System.Globalization.CultureInfo cultInfo)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("SELECT {0}.*", SqlCommandHelper.EscapeTableName("ODLN"));
                sb.AppendFormat("\r\nFROM {0}", SqlCommandHelper.EscapeTableName("ODLN"));
                sb.AppendFormat("\r\nWHERE {0} = {1}", SqlCommandHelper.EscapeTableColumnName("ODLN", "DocEntry"), SqlCommandHelper.FormatAndEscapeColumnValue(deliveryDocEntry, cultInfo));
                return sb.ToString();
            }

            /// <summary>
            /// Selects all DLN1 columns for the lines of one delivery, built the same way as
            /// GetSboSalesDeliveryNoteHeader.
            /// </summary>
            public static String GetSboSalesDeliveryNoteLines(Int32 deliveryDocEntry, System.Globalization.CultureInfo cultInfo)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("SELECT {0}.*", SqlCommandHelper.EscapeTableName("DLN1"));
                sb.AppendFormat("\r\nFROM {0}", SqlCommandHelper.EscapeTableName("DLN1"));
                sb.AppendFormat("\r\nWHERE {0} = {1}", SqlCommandHelper.EscapeTableColumnName("DLN1", "DocEntry"), SqlCommandHelper.FormatAndEscapeColumnValue(deliveryDocEntry, cultInfo));
                return sb.ToString();
            }
        }
    }
}
