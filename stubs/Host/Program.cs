// Stand-in of the host programs: does only their part in starting the project's code.
using System;
using System.IO;
using System.Linq;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.SboGui;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Generators.ReplenishmentGenerators;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.QualeVik.Providers;
using SAPbouiCOM;

namespace Host
{
    public static partial class Program
    {
        /// <summary>The company the host works on; only CompanyDB and DBCultureInfo are read by the stand-in.</summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("FENSANIX_CONNECTION") ?? "Server=localhost;CompanyDB=SBODemo_US;DBCultureInfo=en-US";

        private const string Usage = "usage: Host addon [menu <UID>] | export <extension code> <key...> | import <extension code> <folder|file...> | replenish [location codes...] | picklist DSP|PCF <docEntry> | awb <docEntry> | serialisation <docEntry>";

        /// <summary>Runs one command; a mistake on the command line prints one line (the usage line when an argument is missing) and gives 1.</summary>
        public static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            catch (IndexOutOfRangeException)
            {
                Console.WriteLine(Usage);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error: {ex.Message}");
            }
            return 1;
        }

        private static int Run(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault())
            {
                case "addon":
                    AddOn(rest);
                    return 0;
                case "export":
                    return Export(rest) ? 0 : 1;
                case "import":
                    Import(rest);
                    return 0;
                case "replenish":
                    LogProvider.SetConsoleAppender("WARN");
                    Replenish(rest);
                    return 0;
                case "picklist":
                    return PickList(rest);
                case "awb":
                    return Awb(rest);
                case "serialisation":
                    return Serialisation(rest);
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }

        /// <summary>As the ERP client loads the plugin: a client whose modules menu holds the WMS menu TORDENIA_0031.</summary>
        private static void AddOn(string[] args)
        {
            var application = new Application();
            MenuItem root = application.Menus.Add("43520", "Modules", BoMenuType.mt_POPUP, 0);
            root.SubMenus.Add("TORDENIA_0031", "WMS", BoMenuType.mt_POPUP, 0);
            using (var addOn = new SboAddOn(ConnectionString, application))
            {
                var plugin = new TordeniaQualeVikAddOnPlugin(addOn);
                plugin.InitializePlugin();
                plugin.AddMenuItems(application, root, null);
                PrintMenu(root, "");
                using (var rs = Fensanix.Foundation.Data.Sbo.Utilities.SboRecordsetHelper.RunQuery(null, "SELECT * FROM [USER_PERMISSION]", addOn.SboConnection))
                    for (; !rs.EoF; rs.MoveNext())
                        Console.WriteLine($"Permission {rs["Code"]}: {rs["Name"]} ({rs["Options"]})");
                if (args.Length == 2 && args[0] == "menu")
                    application.ActivateMenuItem(args[1]);
            }
        }

        private static void PrintMenu(MenuItem item, string indent)
        {
            Console.WriteLine($"{indent}{item.UID} \"{item.String}\"");
            foreach (MenuItem sub in item.SubMenus)
                PrintMenu(sub, indent + "  ");
        }

        /// <summary>An open connection to the company, as the interface service has one.</summary>
        public static SboConnection OpenConnection()
        {
            var conn = new SboConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>The registered extension: its row as the installer wrote it and an instance of its stored type.</summary>
        public static object LoadExtension(string code, TordeniaDbConnection conn, out TordeniaExtension extension)
        {
            extension = new TordeniaExtensionProvider(conn).GetBO(code) ?? throw new ArgumentException($"Extension {code} is not registered");
            return Activator.CreateInstance(Type.GetType(extension.Type, true));
        }

        /// <summary>The value of a config, e.g. the output folder IM_O_CP.</summary>
        public static string Config(string code, TordeniaDbConnection conn) => new TordeniaConfigProvider(conn).GetBO(code)?.ConfigValue;

        /// <summary>The data object of the document, loaded as the interface service loads it.</summary>
        public static T Load<T>(string docEntry, TordeniaDbConnection conn) where T : class, new() =>
            new DocumentLoader(conn).Load<T>(int.Parse(docEntry)) ?? throw new ArgumentException($"Document {docEntry} not found");

        /// <summary>Writes the file under a .tmp name and moves it into the folder, as the project's own providers do.</summary>
        public static string WriteFile(string folder, string fileName, byte[] bytes)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, fileName);
            File.WriteAllBytes(path + ".tmp", bytes);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(path + ".tmp", path);
            Console.WriteLine(path);
            return path;
        }

        /// <summary>
        /// As the interface service exports a document: the extension named by its code, called through the interface
        /// its extension type code names; each file returned goes into the IM_O_CP folder. False when nothing was exported.
        /// </summary>
        public static bool Export(string[] args)
        {
            using (SboConnection conn = OpenConnection())
            {
                TordeniaExtension extension;
                object instance = LoadExtension(args[0], conn, out extension);
                string folder = Config("IM_O_CP", conn);
                byte[] bytes = null;
                string fileName = null;
                bool exported;
                switch (extension.ExtensionTypeCode)
                {
                    case "ISBOGI":
                        exported = ((ISboGoodsIssueInterface)instance).Export(int.Parse(args[1]), out bytes, out fileName, conn);
                        break;
                    case "ISBOGR":
                        exported = ((ISboGoodsReceiptInterface)instance).Export(int.Parse(args[1]), out bytes, out fileName, conn);
                        break;
                    case "ISBOWT":
                        exported = ((ISboWarehouseTransferInterface)instance).Export(int.Parse(args[1]), out bytes, out fileName, conn);
                        break;
                    case "ISBOSR":
                        exported = ((ISboSalesReturnInterface)instance).Export(Load<SboSalesReturnData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOSR2":
                        exported = ((ISboSalesReturn2Interface)instance).Export(int.Parse(args[1]), out bytes, out fileName, conn);
                        break;
                    case "ISBOPDLN":
                        exported = ((ISboPurchaseDeliveryInterface)instance).Export(Load<SboPurchaseDeliveryData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOSDLN":
                        exported = ((ISboSalesDeliveryInterface)instance).Export(Load<SboSalesDeliveryData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOSDL2":
                        folder = new TordeniaExtensionParameterProvider(conn).GetBO("SD2-EP").DefaultValue;
                        exported = ((ISboSalesDelivery2Interface)instance).Export(Load<SboSalesDeliveryData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOSINV":
                        exported = ((ISboSalesInvoiceInterface)instance).Export(Load<SboSalesInvoiceData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOSCN":
                        exported = ((ISboSalesCreditNoteInterface)instance).Export(Load<SboSalesCreditNoteData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOSRDR":
                        exported = ((ISboSalesOrderInterface)instance).Export(Load<SboSalesOrderData>(args[1], conn), out bytes, out fileName, conn);
                        break;
                    case "ISBOBP":
                        exported = ((ISboBusinessPartnerInterface)instance).Export(args.ElementAtOrDefault(1), args.ElementAtOrDefault(2), conn,
                            files => { foreach (var file in files) WriteFile(folder, file.Key, file.Value); });
                        break;
                    case "IPSTOCK":
                        var stock = (ITordeniaStockInterface)instance;
                        FileCompleteDelegate write = (name, content, customPath) => WriteFile(customPath ?? folder, name, content);
                        exported = args.ElementAtOrDefault(1) == "move" ? stock.ExportMove(int.Parse(args[2]), conn, write) : stock.Export(conn, write);
                        break;
                    default:
                        throw new ArgumentException($"Extension type {extension.ExtensionTypeCode} cannot export");
                }
                if (exported && fileName != null)
                    WriteFile(folder, fileName, bytes);
                else if (!exported)
                    Console.WriteLine("Nothing to export");
                return exported;
            }
        }

        /// <summary>
        /// As the interface service imports: each file the extension finds in the folder goes through the import
        /// method of the interface its extension type code names; an error is printed and the next file goes on.
        /// </summary>
        public static void Import(string[] args)
        {
            using (SboConnection conn = OpenConnection())
            {
                TordeniaExtension extension;
                object instance = LoadExtension(args[0], conn, out extension);
                Func<string, object> import;
                string[] files;
                switch (extension.ExtensionTypeCode)
                {
                    case "ISBOSRDR":
                        files = ((ISboSalesOrderInterface)instance).GetFiles(args[1]);
                        import = file => ((ISboSalesOrderInterface)instance).ImportSalesOrder(file, conn);
                        break;
                    case "ISBOPURO":
                        files = ((ISboPurchaseOrderInterface)instance).GetFiles(args[1]);
                        import = file => ((ISboPurchaseOrderInterface)instance).ImportPurchaseOrder(file, conn);
                        break;
                    case "ISBOIPAY":
                        files = ((ISboIncomingPaymentInterface)instance).GetFiles(args[1]);
                        import = file => ((ISboIncomingPaymentInterface)instance).ImportIncomingPayment(file, conn);
                        break;
                    case "IPSTKQSC":
                        var qsChange = (ITordeniaStockQSChangeInterface)instance;
                        qsChange.ImportStockQSChange(new StockQSChangeImportHandler(args[1], qsChange, conn));
                        return;
                    case "IPMXSN":
                        var serials = (ITordeniaSerialNumberInterface)instance;
                        var parameters = ExtensionParameters(args[0], conn);
                        files = new[] { args[1] };
                        import = file => serials.CanImportSerialNumbers(parameters, args[2], conn) &&
                            serials.ImportSerialNumbers(parameters, file, args[2], int.Parse(args[3]), int.Parse(args[4]), conn);
                        break;
                    default:
                        throw new ArgumentException($"Extension type {extension.ExtensionTypeCode} cannot import");
                }
                foreach (string file in files)
                {
                    try
                    {
                        Console.WriteLine($"{file}: {import(file)}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{file}: error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// As the WMS service runs the replenishment generator MOV_RPGE: created with the connection, given the
        /// extension's parameters by general parameter code (each value through its convertor) and the locations.
        /// </summary>
        public static void Replenish(string[] locationCodes)
        {
            using (SboConnection conn = OpenConnection())
            {
                TordeniaExtension extension = new TordeniaExtensionProvider(conn).GetBO("MOV_RPGE") ?? throw new ArgumentException("Extension MOV_RPGE is not registered");
                var generator = (IReplenishmentGenerator)Activator.CreateInstance(Type.GetType(extension.Type, true), conn);
                var parameters = new TordeniaDictionary<string, TordeniaParameterValue>();
                foreach (TordeniaExtensionParameter p in new TordeniaExtensionParameterProvider(conn).GetParametersOfExtension(extension.Code))
                    parameters[p.GeneralParameterCode ?? p.Code] = new TordeniaParameterValue { Code = p.Code, ConvertorCode = p.ConvertorCode,
                        Value = new TordeniaConvertorProvider(conn).GetConvertor(p.ConvertorCode).ConvertStringToObject(p.DefaultValue) };
                generator.CreateReplenishOrders(parameters, locationCodes.ToList());
                using (var rs = Fensanix.Foundation.Data.Sbo.Utilities.SboRecordsetHelper.RunQuery(null, "SELECT [l].* FROM [TORDENIA_MOLI] [l] INNER JOIN [TORDENIA_MOHE] [h]" +
                    " ON [h].[DocEntry] = [l].[DocEntry] WHERE [h].[MoveOrderStatus] = 'N' AND [l].[MoveOrderLineStatus] = 'N' ORDER BY [l].[DocEntry], [l].[LineNum]", conn))
                    for (; !rs.EoF; rs.MoveNext())
                        Console.WriteLine($"Open move order {rs["DocEntry"]}: {rs["Quantity"]} {rs["ItemCode"]} from {rs["SourceStorageLocationCode"]} to {rs["DestinationStorageLocationCode"]}");
            }
        }

        /// <summary>As the WMS host when a pick list is packed: the despatch (DSP) or packing (PCF) file, as a first run.</summary>
        public static int PickList(string[] args) =>
            Monitored(conn => new PmxgeneralProviderQualeVik(conn).ExportDSPOrPCFFile(int.Parse(args[1]), null, args[0], conn));

        /// <summary>As the WMS host when a delivery is made: the air-waybill file, as a first run.</summary>
        public static int Awb(string[] args) =>
            Monitored(conn => new PmxgeneralProviderQualeVik(conn).ExportAWBFile(int.Parse(args[0]), null, conn));

        /// <summary>As the WMS host: the serialisation file of a pick list, as a first run.</summary>
        public static int Serialisation(string[] args) =>
            Monitored(conn => new TordeniaInterfacingProviderQualeVik(conn).Export(int.Parse(args[0]), null));

        /// <summary>Runs the export and prints the interface-monitor entry it made; 0 when that entry is OK.</summary>
        private static int Monitored(Action<TordeniaDbConnection> export)
        {
            using (SboConnection conn = OpenConnection())
            {
                int before = LastMonitorEntry(conn);
                export(conn);
                int last = LastMonitorEntry(conn);
                if (last == before)
                {
                    Console.WriteLine("No monitor entry: nothing to export");
                    return 1;
                }
                TordeniaInterfaceMonitor entry = new TordeniaInterfaceMonitorProvider(conn).GetBO(last);
                Console.WriteLine($"Monitor entry {entry.DocEntry}: {entry.InterfaceStatusCode} {entry.FileName}");
                foreach (TordeniaInterfaceMonitorLine line in entry.Lines)
                    Console.WriteLine($"  {line.LineNum} {line.CreateDateTime:yyyy-MM-dd HH:mm:ss} {line.ProcessTypeCode} {line.Message?.Split('\n')[0]}");
                return entry.InterfaceStatus == TordeniaInterfaceMonitorStatus.OK ? 0 : 1;
            }
        }

        private static int LastMonitorEntry(TordeniaDbConnection conn)
        {
            using (var rs = Fensanix.Foundation.Data.Sbo.Utilities.SboRecordsetHelper.RunQuery(null, "SELECT MAX([DocEntry]) AS [DocEntry] FROM [TORDENIA_INTF_MONITOR]", conn))
                return rs.GetTypedValue<int>("DocEntry");
        }
    }
}
