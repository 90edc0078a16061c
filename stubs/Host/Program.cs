// Stand-in of the host programs: does only their part in starting the project's code (see ARCHITECTURE.md).
using System;
using System.Linq;
using Fensanix.Foundation.SboGui;
using Fensanix.Sbo.Garratec.QualeVik.AddOnPlugin;
using SAPbouiCOM;

namespace Host
{
    public static class Program
    {
        /// <summary>The company the host works on; only CompanyDB and DBCultureInfo are read by the stand-in.</summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("FENSANIX_CONNECTION") ?? "Server=localhost;CompanyDB=SBODemo_US;DBCultureInfo=en-US";

        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "addon":
                    AddOn(args.Skip(1).ToArray());
                    return 0;
                default:
                    Console.WriteLine("usage: Host addon [menu <UID>]");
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
    }
}
