/*
 * Exports a document's serialisation data as an XML file and tracks each run in an interface
 * monitor record. Export runs three separately retried transactions that share the captured
 * monitor object and an export flag, so they must run in order. The first creates or reloads the
 * monitor. The second builds the XML through ExportSerialisation, writes it through a callback and
 * sets the status plus a log line. The third saves the monitor, or deletes it when the view
 * returned no rows.
 */
using Fensanix.Foundation.Convertors;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace Fensanix.Sbo.Logex.QualeVik.Providers
{
    /// <summary>
    /// Provider whose Connection is either passed in or left to the base constructor.
    /// </summary>
    public class TordeniaInterfacingProviderQualeVik : SboProvider
    {
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TordeniaInterfacingProviderQualeVik(TordeniaDbConnection conn)
        {
            Connection = conn;
        }

        public TordeniaInterfacingProviderQualeVik()
            : base()
        {
        }

        /// <summary>
        /// A null intfLogDocEntry means a first attempt, which creates a new outbound monitor of
        /// type TORDENIA_PLHE linked to docEntry. Otherwise the existing monitor is loaded and its
        /// retry count is raised by one.
        /// </summary>
        public void Export(int docEntry, int? intfLogDocEntry)
        {

            TordeniaInterfaceMonitorProvider intfMonProv = new TordeniaInterfaceMonitorProvider(Connection);
            TordeniaInterfaceMonitor intfMon = null;

            Connection.InvokeMethodInTransactionWithRetries<bool>(delegate (TordeniaDbConnection connInDelegate, Object[] parameters)
            {
                if (intfLogDocEntry == null)
                {
                    intfMon = intfMonProv.GetNewBO();
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.InProgress;
                    intfMon.Direction = TordeniaInterfaceMonitorDirection.Outbound;
                    intfMon.InterfaceTypeCode = "TORDENIA_PLHE";
                    intfMon.LinkedDocEntry = docEntry;
                    intfMonProv.AddBO(intfMon);
                    intfLogDocEntry = intfMon.DocEntry;
                }
                else
                {
                    intfMon = intfMonProv.GetBO((int)intfLogDocEntry);
                    intfMon.NumberOfRetries++;
                }
                return true;

            });

            // Only becomes false when ExportSerialisation finds no rows. A caught exception leaves
            // it true, so a failed run keeps its monitor with status NotProcessed.
            bool doExportDocument = true;

            Connection.InvokeMethodInTransactionWithRetries<bool>(delegate (TordeniaDbConnection connInDelegate, Object[] parameters)
            {
                try
                {
                    // Config entry IM_O_CP holds the output directory, which is turned into a
                    // string by the convertor named in that entry.
                    TordeniaConfig m_exportPath = new TordeniaConfigProvider(connInDelegate).GetBO("IM_O_CP");
                    IConvertor convertor = new TordeniaConvertorProvider(connInDelegate).GetConvertor(m_exportPath.ConvertorCode);
                    String outputPath = Convert.ToString(convertor.ConvertStringToObject(m_exportPath.ConfigValue));

                    // Creates the configured directory if it is missing, so the file write below
                    // has a target.
                    System.IO.Directory.CreateDirectory(outputPath);

                    if (!ExportSerialisation(docEntry, connInDelegate, delegate (String fileNameInDelegate, Byte[] fileBytes, String customPath)
                    {
                        // Only the first file name reported by the callback is kept on the
                        // monitor.
                        if (String.IsNullOrEmpty(intfMon.FileName))
                        {
                            intfMon.FileName = fileNameInDelegate;
                        }
                        // A non-empty customPath from the callback replaces the configured
                        // directory. ExportSerialisation passes null, so its files go to the
                        // configured path.
                        String filePath = System.IO.Path.Combine(String.IsNullOrEmpty(customPath) ? outputPath : customPath, fileNameInDelegate);

                        // An existing file with the same name is left untouched and the new bytes
                        // are dropped. Writing to .tmp and then moving means the final name only
                        // appears once every byte is written.
                        if (!System.IO.File.Exists(filePath))
                        {
                            System.IO.File.WriteAllBytes(filePath + ".tmp", fileBytes);
                            System.IO.File.Move(filePath + ".tmp", filePath);
                        }
                    }))
                    {
                        // No rows to export, so the third transaction deletes the monitor instead
                        // of saving it.
                        doExportDocument = false;
                    }

                    // Set even when nothing was exported. In that case the monitor is deleted
                    // afterwards anyway.
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.Ok;

                    var intfMonLine = intfMonProv.GetNewAddedLine(intfMon, true);
                    intfMonLine.CreateDateTime = DateTime.Now;
                    intfMonLine.ProcessType = TordeniaInterfaceMonitorProcessType.Export;
                }
                catch (Exception e)
                {
                    // The exception is logged and recorded on the monitor as status NotProcessed
                    // and an Error line with its message. It is not rethrown, so the delegate
                    // still returns true and Export returns normally.
                    s_log.Error("", e);
                    intfMon.InterfaceStatus = TordeniaInterfaceMonitorStatus.NotProcessed; 

                    var intfMonLine = intfMonProv.GetNewAddedLine(intfMon, true);
                    intfMonLine.CreateDateTime = DateTime.Now;
                    intfMonLine.ProcessType = TordeniaInterfaceMonitorProcessType.Error;
                    intfMonLine.Message = e.Message;
                }
                return true;
            });

            Connection.InvokeMethodInTransactionWithRetries<bool>(delegate (TordeniaDbConnection connInDelegate, Object[] parameters)
            {
                // Persists the status, file name and log line set in memory during the previous
                // transaction.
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
        /// Returns false without calling fileCompleteDelegate when the view yields no rows for
        /// docEntry. Otherwise it builds WorkOrders/WorkOrder/Header and Payload/Reference from the
        /// rows and calls the delegate once with the file name, the UTF-8 bytes and a null custom
        /// path.
        /// </summary>
        public Boolean ExportSerialisation(int docEntry, TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate)
        {
            TordeniaItemTransactionalInfoProvider itiProv = new TordeniaItemTransactionalInfoProvider(conn);
            String fileName = null;
            XmlDocument xmlDoc = new XmlDocument();
            DataTable data = new DataTable();
            // Selects the rows for docEntry from the serialisation view. Column name prefixes
            // decide where each value lands in the XML.
            String querySelection = SboCommands.GetQueryGetDataFromView(docEntry, Definitions.VIEW_NAME_SERIALISATION, conn.DbCultureInfo);
            using (var reader = Connection.CreateCommand(querySelection).ExecuteReader())
            {
                data.Load(reader);
            }
            if (data.Rows.Count > 0)
            {
                // For DocEntry 42 the name is SER_42_ followed by a 16-digit timestamp down to
                // hundredths of a second, then .XML.
                fileName = String.Format("SER_{0}_{1:yyyyMMddHHmmssff}.XML", data.Rows[0]["DocEntry"], DateTime.Now);
                var header = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                xmlDoc.AppendChild(header);
                var workorders = xmlDoc.CreateElement("WorkOrders");
                xmlDoc.AppendChild(workorders);
                var workorder = xmlDoc.CreateElement("WorkOrder");
                workorders.AppendChild(workorder);

                //Header
                {
                    var headerElem = xmlDoc.CreateElement("Header");
                    workorder.AppendChild(headerElem);

                    // Header gets one element per column that is not DocEntry and has neither the
                    // line nor the reference prefix. Values come from the first row only, so
                    // header columns are expected to repeat on every row.
                    foreach (String colName in data.Columns.Cast<DataColumn>().Where(x => !x.ColumnName.StartsWith(Definitions.LINE_PREFIX) && !x.ColumnName.Equals("DocEntry") && !x.ColumnName.StartsWith(Definitions.REF_PREFIX)).Select(x => x.ColumnName).ToArray())
                    {
                        var node = xmlDoc.CreateElement(colName);
                        headerElem.AppendChild(node);
                        node.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.Rows[0][colName])));
                    }

                    var payload = xmlDoc.CreateElement("Payload");
                    workorder.AppendChild(payload);
                    {
                        //Reference
                        var reference = xmlDoc.CreateElement("Reference");
                        payload.AppendChild(reference);
                        {
                            var refId = xmlDoc.CreateElement("ID");
                            reference.AppendChild(refId);
                            // The ID is the first column of the first row, whatever that column is
                            // named.
                            refId.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.Rows[0][0])));

                            // Reference values are read from the first row only.
                            foreach (String rfColName in data.Columns.Cast<DataColumn>().Where(x => x.ColumnName.StartsWith(Definitions.REF_PREFIX)).Select(x => x.ColumnName).ToArray())
                            {

                                // The leading prefix is cut off, so R_Code becomes element Code.
                                var node = xmlDoc.CreateElement(rfColName.Substring(Definitions.REF_PREFIX.Length));
                                reference.AppendChild(node);
                                node.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(data.Rows[0][rfColName])));
                            }


                            //Lines
                            foreach (DataRow row in data.Rows)
                            {
                                // One Line element is added per view row, all under Reference.
                                var line = xmlDoc.CreateElement("Line");
                                reference.AppendChild(line);

                                foreach (String lineColName in data.Columns.Cast<DataColumn>().Where(x => x.ColumnName.StartsWith(Definitions.LINE_PREFIX)).Select(x => x.ColumnName).ToArray())
                                {
                                    // Element names are column names minus the line prefix, so
                                    // L_Qty becomes Qty. XmlDocument.CreateElement throws if the
                                    // remaining name is not a valid XML name.
                                    var node = xmlDoc.CreateElement(lineColName.Substring(Definitions.LINE_PREFIX.Length));
                                    line.AppendChild(node);
                                    node.AppendChild(xmlDoc.CreateTextNode(Convert.ToString(row[lineColName])));
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            // The document is serialised into memory first, so the callback receives the complete
            // bytes in one call.
            MemoryStream ms = new MemoryStream(16384);
            XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
            xmlDoc.Save(writer);
            writer.Flush();

            fileCompleteDelegate(fileName, ms.ToArray(), null);

            return true;
        }

        /// <summary>
        /// The LINE_PREFIX and REF_PREFIX values split view columns between Line elements,
        /// Reference elements and the Header.
        /// </summary>
        private static class Definitions
        {
            public const String DATE_FORMAT = "yyyyMMdd";
            public const String LINE_PREFIX = "L_";
            public const String REF_PREFIX = "R_";
            public const String EXCLUDE_HEADER_COLUMNS = "DocEntry,";
            public const String VIEW_NAME_SERIALISATION = "TORDENIA_MOV_PICKLIST_SER";

        }
    }
}
