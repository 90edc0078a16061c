// Stand-in of the host programs: does only their part in starting the project's code (see ARCHITECTURE.md).
using System;
using System.IO;
using System.Linq;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.SboGui;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using SAPbouiCOM;

namespace Host
{
    public static partial class Program
    {
        /// <summary>The company the host works on; only CompanyDB and DBCultureInfo are read by the stand-in.</summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("FENSANIX_CONNECTION") ?? "Server=localhost;CompanyDB=SBODemo_US;DBCultureInfo=en-US";

        public static int Main(string[] args)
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
                default:
                    Console.WriteLine("usage: Host addon [menu <UID>] | export <extension code> <key...> | import <extension code> <folder>");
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
                    case "ISBOSR2":
                        exported = ((ISboSalesReturn2Interface)instance).Export(int.Parse(args[1]), out bytes, out fileName, conn);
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
    }
}
