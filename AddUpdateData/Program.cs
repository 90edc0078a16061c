/*
 * Sets up a database for the QualeVik interfaces in two phases, each inside its own transaction
 * scope. The first phase uses an SboConnection to register extension records and their parameters.
 * It also adds user fields to several tables, creates user-defined tables and objects, and seeds
 * three config entries. The second phase uses a direct SQL connection to run table and view
 * scripts that are read from embedded resources of the assembly holding SboCommands. The
 * extension, parameter and config helpers all use the same pattern: look up by code, create the
 * record if missing, set its fields, then add or update it, and dispose it in a finally block.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Fensanix.Foundation.Core;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Reflection;
using Fensanix.Foundation.Resources;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.QualeVik;
using Fensanix.Sbo.Logex.QualeVik.BusinessObjects;
using Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing;
using Fensanix.Sbo.Logex.QualeVik.Generators.ReplenishmentGenerator;
using SboCommands = Fensanix.Sbo.Logex.QualeVik.SboCommands;

namespace AddUpdateData
{
    /// <summary>
    /// Console entry point; all state is static: the fixed connection string and the logger shared
    /// by Main and the script helpers.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Raising the console threshold to WARN still lets the Error entry in the catch
                // below reach the console.
                LogProvider.SetConsoleAppender("WARN");
                // Any exception from either phase stops the remaining steps and is only logged, so
                // the process still exits normally rather than crashing.
                Execute();
            }
            catch (Exception ex)
            {
                // Logged with an empty message, so the console shows only the exception itself.
                s_log.Error("", ex);
            }

            // The pause happens only under a debugger, so unattended runs end without waiting for
            // input.
            if (Debugger.IsAttached)
            {
                Console.WriteLine("Press <Enter>");
                Console.ReadLine();
            }
        }
        /// <summary>
        /// Runs the two phases in sequence. The first scope is completed and disposed before the
        /// second opens, so a failure in the SQL script phase does not undo the work of the first
        /// phase.
        /// </summary>
        static void Execute()
        {

            using (var scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                // Every call in this phase shares this one connection, which is opened once and
                // disposed when the using block ends.
                using (var tordeniaDataConnectionSbo = new SboConnection(CONNECTION_STRING))
                {
                    tordeniaDataConnectionSbo.Open();
                    Console.WriteLine("Connection is open to database");
                    

                    // Each call pairs a code with a description, the implementing type and an
                    // extension type code; rerunning overwrites the name, type code and type of an
                    // existing extension with these values.
                    AddUpdateExtension("DRL_IPDL", "SBO purchase delivery im-/exporter for QualeVik", typeof(SboPurchaseDeliveryInterface), "ISBOPDLN", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISDR", "TORDENIA stock im-/exporter for QualeVik", typeof(TordeniaStockInterface), "IPSTOCK", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISQS", "TORDENIA stock QS change importer for QualeVik", typeof(TordeniaStockQSChangeInterface), "IPSTKQSC", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISOR", "SBO sales order im-/exporter for QualeVik - ITordeniaSalesOrderInterface", typeof(SboSalesOrderInterface), "ISBOSRDR", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_IRDR", "SBO sales delivery im-/exporter for QualeVik", typeof(SboSalesDeliveryInterface), "ISBOSDLN", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISD2", "SBO sales delivery im-/exporter for QualeVik - GLS", typeof(SboSalesDelivery2Interface), "ISBOSDL2", tordeniaDataConnectionSbo);
                    // Comes right after the call for DRL_ISD2, the extension it names, and is
                    // given the same text as both its code and its general parameter code.
                    AddUpdateExtensionParameter("SD2-EP", "Custom export path", "DRL_ISD2", "CONVSTR", $@"C:\Fensanix\Interface\Out", "SD2-EP", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISRT", "SBO sales return im-/exporter for QualeVik - ROC_RETURN", typeof(SboSalesReturnInterface), "ISBOSR", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISR2", "SBO sales return im-/exporter for QualeVik - DSP_RETURN", typeof(SboSalesReturn2Interface), "ISBOSR2", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_IPOR", "SBO purchase order im-/exporter for QualeVik", typeof(SboPurchaseOrderInterface), "ISBOPURO", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_IPDI", "SBO goods issue im-/exporter for QualeVik", typeof(SboGoodsIssueInterface), "ISBOGI", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_IPDR", "SBO goods receipt im-/exporter for QualeVik", typeof(SboGoodsReceiptInterface), "ISBOGR", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISIN", "SBO sales invoice im-/exporter for QualeVik", typeof(SboSalesInvoiceInterface), "ISBOSINV", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISCN", "SBO sales credit note im-/exporter for QualeVik", typeof(SboSalesCreditNoteInterface), "ISBOSCN", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_IIPY", "SBO Incoming Payment im-/exporter for QualeVik", typeof(SboIncomingPaymentInterface), "ISBOIPAY", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_IBP", "SBO Business Partner im-/exporter for QualeVik", typeof(SboBusinessPartnerInterface), "ISBOBP", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_ISN", "Tordenia Serial numbers im-/exporter for QualeVik", typeof(TordeniaSerialNumberInterface), "IPMXSN", tordeniaDataConnectionSbo);
                    AddUpdateExtension("DRL_WHST", "Sbo whs transfer im-/exporter for QualeVik", typeof(SboWarehouseTransferInterface), "ISBOWT", tordeniaDataConnectionSbo);
                    

                    // A single provider on the shared connection handles every user field call in
                    // this block; each call names the target table first and then describes the
                    // column.
                    var sboUserFieldMDProvider = new SboUserFieldMDProvider(tordeniaDataConnectionSbo);
                    
                    sboUserFieldMDProvider.AddUpdateUserfield("OITM", new SboColumnDefinitionAttribute("TORDENIA_DR_NAT_CODE", "National Code", SboFieldType.db_Alpha, 50));


                    // One definition variable is reused: each block builds a fresh attribute, sets
                    // the boolean convertor and a default value, then passes it to the call before
                    // the variable is reassigned.
                    var col1 = new SboColumnDefinitionAttribute("TORDENIA_DR_FBSE", "Force Batch Selection?", SboFieldType.db_Alpha, 1);
                    col1.SboBOColumnConverterType = typeof(SboBooleanConvertor);
                    col1.DefaultValue = "Y";
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", col1);

                    col1 = new SboColumnDefinitionAttribute("TORDENIA_DR_MNGD_BP", "Managed BP data", SboFieldType.db_Alpha, 1);
                    col1.SboBOColumnConverterType = typeof(SboBooleanConvertor);
                    col1.DefaultValue = "Y";
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", col1);

                    // Unlike the two fields above, this name starts with "U_"; names are passed
                    // exactly as written, with or without that prefix.
                    col1 = new SboColumnDefinitionAttribute("U_TORDENIA_DR_SND_SOC", "Send SalesOrderConfirmation", SboFieldType.db_Alpha, 1);
                    col1.SboBOColumnConverterType = typeof(SboBooleanConvertor);
                    col1.DefaultValue = "Y";
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", col1);

                    // This is the only boolean field here that is mandatory and defaults to "N"
                    // instead of "Y".
                    col1 = new SboColumnDefinitionAttribute("U_TORDENIA_MOV_ALLOWALL", "Allow batch allocation", SboFieldType.db_Alpha, 1);
                    col1.SboBOColumnConverterType = typeof(SboBooleanConvertor);
                    col1.DefaultValue = "N";
                    col1.IsMandatory = true;
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", col1);

                    // TORDENIA_DR_IMSC and TORDENIA_DR_IMSN are defined here on ORDR and again,
                    // with the same lengths, on ODLN below.
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("TORDENIA_DR_SAL_ORDR", "Sales order number", SboFieldType.db_Alpha, 20));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("TORDENIA_DR_IMSC", "Opdrachtgever code", SboFieldType.db_Alpha, 15));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("TORDENIA_DR_IMSN", "Opdrachtgever naam", SboFieldType.db_Alpha, 100));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("TORDENIA_DR_OPEN_HOURS", "Opening hours", SboFieldType.db_Alpha, 100));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("TORDENIA_DR_INV_REMARKS", "Invoice remarks", SboFieldType.db_Alpha, 100));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("TORDENIA_DR_INV_PAYTERM", "Invoice payment terms", SboFieldType.db_Alpha, 100));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_DR_NAM2", "Naam 2", SboFieldType.db_Alpha, 100));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_DR_ADR2", "Adres 2", SboFieldType.db_Alpha, 254));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_DR_EREM", "Extra tekst regel", SboFieldType.db_Alpha, 254));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_CUSTOMER_PO", "CUSTOMER PO", SboFieldType.db_Alpha, 45));
                    sboUserFieldMDProvider.AddUpdateUserfield("POR1", new SboColumnDefinitionAttribute("U_TORDENIA_DR_SENU", "Serienummer", SboFieldType.db_Alpha, 32));

                    col1 = new SboColumnDefinitionAttribute("TORDENIA_DR_INV_REQUIR", "Invoice required", SboFieldType.db_Alpha, 1);
                    col1.SboBOColumnConverterType = typeof(SboBooleanConvertor);
                    col1.DefaultValue = "Y";
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", col1);


                    // Numeric and memo fields use the constructor without a length argument; only
                    // the alpha fields pass a size.
                    sboUserFieldMDProvider.AddUpdateUserfield("RDR1", new SboColumnDefinitionAttribute("TORDENIA_DR_SAL_LINENUM", "Sales order line number", SboFieldType.db_Numeric));
                    sboUserFieldMDProvider.AddUpdateUserfield("RDR1", new SboColumnDefinitionAttribute("TORDENIA_DR_BAT_LINENUM", "Batch line number", SboFieldType.db_Numeric));
                    sboUserFieldMDProvider.AddUpdateUserfield("RDR1", new SboColumnDefinitionAttribute("TORDENIA_DR_COMMENTS", "Comments line", SboFieldType.db_Memo));

                    sboUserFieldMDProvider.AddUpdateUserfield("ODLN", new SboColumnDefinitionAttribute("TORDENIA_DR_IMSC", "Opdrachtgever code", SboFieldType.db_Alpha, 15));
                    sboUserFieldMDProvider.AddUpdateUserfield("ODLN", new SboColumnDefinitionAttribute("TORDENIA_DR_IMSN", "Opdrachtgever naam", SboFieldType.db_Alpha, 100));
                    sboUserFieldMDProvider.AddUpdateUserfield("ODLN", new SboColumnDefinitionAttribute("TORDENIA_DR_COLLI", "Number of colli", SboFieldType.db_Numeric));
                    sboUserFieldMDProvider.AddUpdateUserfield("ODLN", new SboColumnDefinitionAttribute("TORDENIA_DR_LOGCAR", "Logistic carrier code", SboFieldType.db_Alpha, 20));
                    // This ORDR field sits among the ODLN calls; where a call appears does not
                    // change which table it targets, because the first argument sets that.
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_DR_SELE", "Service level", SboFieldType.db_Alpha, 2));
                    sboUserFieldMDProvider.AddUpdateUserfield("OBTN", new SboColumnDefinitionAttribute("TORDENIA_STATUS", "TORDENIA Status", SboFieldType.db_Alpha, 80));

                    // Ten identical 50-character text fields, numbered 01 to 10, are added to
                    // ORDR.
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT01", "TextField1", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT02", "TextField2", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT03", "TextField3", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT04", "TextField4", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT05", "TextField5", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT06", "TextField6", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT07", "TextField7", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT08", "TextField8", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT09", "TextField9", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TXT10", "TextField10", SboFieldType.db_Alpha, 50));

                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", new SboColumnDefinitionAttribute("U_TORDENIA_DR_LISC", "Opdrachtgever code", SboFieldType.db_Alpha, 50));
                    sboUserFieldMDProvider.AddUpdateUserfield("ORDR", new SboColumnDefinitionAttribute("U_TORDENIA_MOV_TRAC", "Traceer nummer Bravetor", SboFieldType.db_Alpha, 13));

                    // A 20-character mandatory field restricted to two values. Its default,
                    // AFTER_DELIVERY, is the first entry in the valid-value list, so new records
                    // start with a permitted value.
                    var sendDSPColumn = new SboColumnDefinitionAttribute("U_TORDENIA_MOV_SDSP", "Send DSP file", SboFieldType.db_Alpha, 20);
                    sendDSPColumn.DefaultValue = "AFTER_DELIVERY";
                    sendDSPColumn.IsMandatory = true;
                    // The valid-value array is sized to exactly two, and the lines after it fill
                    // slot 0 and slot 1.
                    sendDSPColumn.ValidColumnValues = new SboValidValue[2];
                    sendDSPColumn.ValidColumnValues[0].Value = "AFTER_DELIVERY";
                    sendDSPColumn.ValidColumnValues[0].Description = "Na levering";
                    sendDSPColumn.ValidColumnValues[1].Value = "AFTER_PACKING";
                    sendDSPColumn.ValidColumnValues[1].Description = "Na verpakking";
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", sendDSPColumn);

                    // Same valid-value pattern with Y and N, each also used as its own
                    // description; the field is optional and defaults to N.
                    var sendPCFColumn = new SboColumnDefinitionAttribute("U_TORDENIA_MOV_SPCF", "Send PCF file", SboFieldType.db_Alpha, 1);
                    sendPCFColumn.DefaultValue = "N";
                    sendPCFColumn.IsMandatory = false;
                    sendPCFColumn.ValidColumnValues = new SboValidValue[2];
                    sendPCFColumn.ValidColumnValues[0].Value = "Y";
                    sendPCFColumn.ValidColumnValues[0].Description = "Y";
                    sendPCFColumn.ValidColumnValues[1].Value = "N";
                    sendPCFColumn.ValidColumnValues[1].Description = "N";
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", sendPCFColumn);

                    // Set up exactly like the PCF field above: optional, limited to Y or N,
                    // defaulting to N.
                    var sendEPGRColumn = new SboColumnDefinitionAttribute("U_TORDENIA_MOV_EPGR", "Exporteer PGR bestand bij wegzetten? (Y/N)", SboFieldType.db_Alpha, 1);
                    sendEPGRColumn.DefaultValue = "N";
                    sendEPGRColumn.IsMandatory = false;
                    sendEPGRColumn.ValidColumnValues = new SboValidValue[2];
                    sendEPGRColumn.ValidColumnValues[0].Value = "Y";
                    sendEPGRColumn.ValidColumnValues[0].Description = "Y";
                    sendEPGRColumn.ValidColumnValues[1].Value = "N";
                    sendEPGRColumn.ValidColumnValues[1].Description = "N";
                    sboUserFieldMDProvider.AddUpdateUserfield("OCRD", sendEPGRColumn);

                    // For each business-object type, the table call runs before the object call,
                    // and this order is kept for all three types below.
                    var versionUpdater = new TordeniaDbVersionUpdaterProvider(tordeniaDataConnectionSbo);
                    versionUpdater.AddUpdateUserDefinedTable(typeof(TordeniaTrackingNumberMOV));
                    versionUpdater.AddUpdateUserDefinedObject(typeof(TordeniaTrackingNumberMOV));

                    versionUpdater.AddUpdateUserDefinedTable(typeof(TordeniaCarrierMOV));
                    versionUpdater.AddUpdateUserDefinedObject(typeof(TordeniaCarrierMOV));

                    //replenishment generator
                    AddUpdateExtension("MOV_RPGE", "ReplenishmentGenerator QualeVik - Generates replenishment orders", typeof(ReplenishmentGeneratorQualeVik), "REPL_G", tordeniaDataConnectionSbo);
                    // The parameter code joins the extension code and the general parameter code
                    // with a dot, unlike SD2-EP above. Its default, "False", is stored as text
                    // with the CONVBOOL convertor code.
                    AddUpdateExtensionParameter("MOV_RPGE.MOV_RGCO", "Close open orders first? (Y/N)", "MOV_RPGE", "CONVBOOL", "False", "MOV_RGCO", tordeniaDataConnectionSbo);
                    versionUpdater.AddUpdateUserDefinedTable(typeof(TordeniaBlockReplenishmentMOV));
                    versionUpdater.AddUpdateUserDefinedObject(typeof(TordeniaBlockReplenishmentMOV));

                    // All three config calls pass blockUpdate as true. An entry that already
                    // exists keeps its stored path, so only missing codes get these default
                    // folders.
                    AddUpdateTordeniaConfig("IM_O_CP", "Custom export path", "CONVSTR", true, @"C:\Fensanix\Interface\In", true, tordeniaDataConnectionSbo);
                    AddUpdateTordeniaConfig("IM_O_ACP", "Custom export archive path", "CONVSTR", true, @"C:\Fensanix\Interface\In\Archive", true, tordeniaDataConnectionSbo);
                    AddUpdateTordeniaConfig("IM_O_ECP", "Custom export error path", "CONVSTR", true, @"C:\Fensanix\Interface\In\Error", true, tordeniaDataConnectionSbo);
                }
                // Reached only when every step above has run without throwing; the connection is
                // already disposed by this point.
                scope.Complete();
            }
            using (var scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                // The second phase uses the same connection string but a SQL connection class,
                // because the script helpers take a TordeniaDbConnection.
                using (var tordeniaDataConnectionSqlDirect = new TordeniaDbConnectionSql(CONNECTION_STRING, true))
                {
                    tordeniaDataConnectionSqlDirect.Open();
                    Console.WriteLine("Add views/extend tables");

                    // The four table scripts run first and the four view scripts after them, in
                    // the fixed order written here.
                    RunTableSqlScript("TORDENIA_INLD.sql", tordeniaDataConnectionSqlDirect);
                    RunTableSqlScript("TORDENIA_MOV_PLCD.sql", tordeniaDataConnectionSqlDirect);
                    RunTableSqlScript("TORDENIA_MOV_GSSC.sql", tordeniaDataConnectionSqlDirect);
                    RunTableSqlScript("TORDENIA_LUID.sql", tordeniaDataConnectionSqlDirect);

                    RunViewSqlScript("TORDENIA_MOV_LOCATION_TO_REPLENISH.sql", tordeniaDataConnectionSqlDirect);
                    RunViewSqlScript("TORDENIA_MOV_ALTERNATE_PACKING.sql", tordeniaDataConnectionSqlDirect);
                    RunViewSqlScript("TORDENIA_MOV_COMPONENT_SALES_DELIVERY_ITEM.sql", tordeniaDataConnectionSqlDirect);
                    RunViewSqlScript("TORDENIA_MOV_PICKLIST_SER.sql", tordeniaDataConnectionSqlDirect);
                }
                // Completes only after all eight scripts have run; "Done ..." is printed only on
                // that success path.
                scope.Complete();
                Console.WriteLine("Done ...");
            }
        }

        /// <summary>
        /// Builds the resource name from a fixed prefix and the file name. For example,
        /// "TORDENIA_MOV_PICKLIST_SER.sql" becomes
        /// "Fensanix.Sbo.Logex.QualeVik.Scripts.Views.TORDENIA_MOV_PICKLIST_SER.sql". The content
        /// is then passed with the shared logger to RunSqlScript on the given connection.
        /// </summary>
        private static void RunViewSqlScript(string viewScript, TordeniaDbConnection conn)
        {
            // The resource is read from the assembly that defines SboCommands, not from this
            // program's assembly, so the script must be embedded there under the exact name.
            var script = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), $"Fensanix.Sbo.Logex.QualeVik.Scripts.Views.{viewScript}");
            SboRecordsetHelper.RunSqlScript(s_log, script, conn);
        }

        /// <summary>
        /// Same as RunViewSqlScript except for the Tables folder. For example, "TORDENIA_LUID.sql"
        /// maps to "Fensanix.Sbo.Logex.QualeVik.Scripts.Tables.TORDENIA_LUID.sql".
        /// </summary>
        private static void RunTableSqlScript(string tableScript, TordeniaDbConnection conn)
        {
            var script = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)), $"Fensanix.Sbo.Logex.QualeVik.Scripts.Tables.{tableScript}");
            SboRecordsetHelper.RunSqlScript(s_log, script, conn);
        }

        /// <summary>
        /// Adds a workflow script by name, or recompiles an existing one from a file. When a
        /// workflow with that name exists but its object type is not "TORDENIA_WFSC", workflowScript
        /// stays null and nothing is changed.
        /// </summary>
        private static void AddUpdateWorkflowScript(string executionType, string name, string sourceFilePath, TordeniaDbConnectionSql sqlConn)
        {
            Console.WriteLine($@"Path: {sourceFilePath}");
            //get workflow to overwrite, if exists; otherwhise it is null
            //get a wf from the lookup table  - TableName = '[TORDENIA_WFSC]'
            var workFlowLookup = new TordeniaWorkflowProvider(sqlConn).GetWorkflowByName(name);
            var provider = new TordeniaWorkflowScriptProvider(sqlConn);
            TordeniaWorkflowScript workflowScript = null;
            if (workFlowLookup == null)
            { 
                // A new workflow script is stored with only its name, and then goes through the
                // same execution-type and compile step as an existing one.
                workflowScript = provider.GetNewBO();
                workflowScript.Name = name;
                provider.AddBO(workflowScript);
            }
            else if (workFlowLookup.ObjType == "TORDENIA_WFSC")
            {
                workflowScript = provider.GetBO(workFlowLookup.InternalKey);
            }

            if (workflowScript != null)
            {
                // The execution type is assigned before the compile call, which receives the whole
                // object.
                workflowScript.ExecutionType = executionType;
                provider.UpdateSourceFromFileAndCompile(workflowScript, sourceFilePath, sqlConn);
            }
        }

        /// <summary>
        /// The code is the lookup key. For a new code, all fields are set and the record is added.
        /// For an existing code, the in-memory fields are overwritten but are written back only
        /// when blockUpdate is false.
        /// </summary>
        private static void AddUpdateTordeniaConfig(string code, string name, string convertorCode, bool isSystemConfig, string configValue, bool blockUpdate, TordeniaDbConnection conn)
        {
            var provider = new TordeniaConfigProvider(conn);
            TordeniaConfig bo = null;
            try
            {
                // The flag records whether GetBO found nothing, so the shared field assignments
                // below can be followed by either an add or an update.
                var addBo = false;
                bo = provider.GetBO(code);
                if (bo == null)
                {
                    addBo = true;
                    bo = provider.GetNewBO();
                    bo.Code = code;
                }
                bo.Name = name;
                bo.ConvertorCode = convertorCode;
                bo.IsSystemConfig = isSystemConfig;
                // For an existing entry with blockUpdate true, for example IM_O_CP on a second
                // run, these assignments change only the loaded object; nothing is saved and the
                // stored value stays.
                bo.ConfigValue = configValue;

                if(addBo)
                    provider.AddBO(bo);
                else if(!blockUpdate)
                    provider.UpdateBO(bo, false);
            }
            finally
            {
                // Runs on success and on failure. If GetBO throws, bo is still null, and the
                // null-conditional call skips Dispose.
                bo?.Dispose();
            }
        }

        /// <summary>
        /// Creates or updates one extension parameter by code. Unlike AddUpdateTordeniaConfig, an
        /// existing parameter is always overwritten, so its name, extension, convertor and default
        /// value are reset on every run.
        /// </summary>
        public static void AddUpdateExtensionParameter(string code, string name, string extensionCode, string convertorCode, string defaultValue, string generalParameterCode, SboConnection conn)
        {

            // Follows the same lookup, fill, then add-or-update sequence as AddUpdateExtension,
            // with two extra fields: the owning extension code and the general parameter code.
            var provider = new TordeniaExtensionParameterProvider(conn);
            TordeniaExtensionParameter bo = null;
            try
            {
                var addBo = false;
                bo = provider.GetBO(code);
                if (bo == null)
                {
                    addBo = true;
                    bo = provider.GetNewBO();
                    bo.Code = code;
                }
                bo.Name = name;
                bo.ExtensionCode = extensionCode;
                bo.ConvertorCode = convertorCode;
                bo.DefaultValue = defaultValue;
                bo.GeneralParameterCode = generalParameterCode;
                // UpdateBO is passed false here, just as in the other two helpers.
                if (addBo)
                    provider.AddBO(bo);
                else
                    provider.UpdateBO(bo, false);
            }
            finally
            {
                bo?.Dispose();
            }
        }

        /// <summary>
        /// The code is the lookup key. The name, extension type code and implementing type are
        /// always set, so a rerun refreshes them on an existing record instead of adding a
        /// duplicate.
        /// </summary>
        private static void AddUpdateExtension(string code, string name, Type type, string extensionTypeCode, SboConnection conn)
        {
            var provider = new TordeniaExtensionProvider(conn);
            TordeniaExtension bo = null;
            try
            {
                var addBo = false;
                bo = provider.GetBO(code);
                if (bo == null)
                {
                    addBo = true;
                    bo = provider.GetNewBO();
                    bo.Code = code;
                }
                bo.Name = name;
                bo.ExtensionTypeCode = extensionTypeCode;
                // Stores the type as the text returned by GetTypeAndAssemblyName rather than as
                // the Type object.
                bo.Type = type.GetTypeAndAssemblyName();
                if (addBo)
                    provider.AddBO(bo);
                else
                    provider.UpdateBO(bo, false);
            }
            finally
            {
                // Disposes the loaded or newly created object even when AddBO or UpdateBO throws.
                bo?.Dispose();
            }
        }

        /// <summary>
        /// Both phases of Execute build their connections from this one static string.
        /// </summary>
        private static string CONNECTION_STRING =
            "Server=db-server.example;CompanyDB=SBODemo_US;ExtraDb=TORDENIA_SBODemo_US;UseTrusted=False;DbUserName=sa;DbPassword=<DB_PASSWORD>;UserName=manager;Password=<PASSWORD>;Pooling=True;MinPoolSize=2;MaxPoolSize=10;ServerType=MSSQL2012;DBCultureInfo=en-US;LicenseServer=localhost:30000";
        /// <summary>
        /// Initialized when the type is first used; the logger name comes from Program, the type
        /// that declares this field.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
