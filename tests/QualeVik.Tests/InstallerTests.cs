/*
 * Provides the helpers that every test class imports statically: a fresh data folder for each
 * company, a run of the installer assembly's entry point, and a one-shot SQL call. It also checks
 * what the installer writes into a new company, and what a second run keeps or overwrites.
 */
using System;
using System.IO;
using System.Reflection;
using Mono.Data.Sqlite;
using Xunit;

namespace QualeVik.Tests
{
    /// <summary>The installer program run as it is started, on a fresh company database.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// The names of the three views the installer creates, spliced into an IN list by both
        /// tests.
        /// </summary>
        private const string Views = "'TORDENIA_MOV_LOCATIONS_TO_REPLENISH', 'TORDENIA_MOV_ALTERNATE_PACKING', 'TORDENIA_MOV_COMPONENT_SALES_DELIVERY_ITEM'";

        /// <summary>Makes an empty FENSANIX_DATA_DIR and returns the company file the installer will use.</summary>
        internal static string NewDataDir()
        {
            // A folder named with a new GUID under the temp path keeps every company separate from
            // the others.
            string dir = Path.Combine(Path.GetTempPath(), "qualevik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The variable is set for the whole process. The installer and the host find the
            // company through it, so the most recent NewDataDir call decides which company both of
            // them use.
            Environment.SetEnvironmentVariable("FENSANIX_DATA_DIR", dir);
            return Path.Combine(dir, "SBODemo_US.sqlite");
        }

        /// <summary>Runs the installer's Main (it logs and swallows its errors, so callers check the database).</summary>
        internal static void RunInstaller() =>
            Assembly.Load("AddUpdateData").EntryPoint.Invoke(null, new object[] { new string[0] });

        /// <summary>
        /// Callers may pass several statements joined by ';'. ExecuteScalar returns the first
        /// column of the first row produced, so SQLite counts come back as long (18L), while a
        /// batch of INSERTs or UPDATEs gives null.
        /// </summary>
        internal static object Sql(string db, string sql)
        {
            using (var conn = new SqliteConnection($"Data Source={db};Version=3;Pooling=False"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }

        [Fact]
        public void InstallerRegistersExtensionsFieldsTablesConfigsAndViews()
        {
            string db = NewDataDir();
            RunInstaller();

            // The installer registers 18 extension rows.
            Assert.Equal(18L, Sql(db, "SELECT COUNT(*) FROM [TORDENIA_EXTENSION]"));
            Assert.Equal("Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing.TordeniaStockInterface, Fensanix.Sbo.Logex.QualeVik",
                Sql(db, "SELECT [Type] FROM [TORDENIA_EXTENSION] WHERE [Code] = 'DRL_ISDR'"));
            Assert.Equal("Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing.SboSalesDeliveryInterface, Fensanix.Sbo.Logex.QualeVik",
                Sql(db, "SELECT [Type] FROM [TORDENIA_EXTENSION] WHERE [Code] = 'DRL_IRDR'"));
            Assert.Equal("DRL_ISD2", Sql(db, "SELECT [ExtensionCode] FROM [TORDENIA_EXTENSION_PARAMETER] WHERE [Code] = 'SD2-EP'"));
            // Extension parameter defaults are stored as text, here "False".
            Assert.Equal("False", Sql(db, "SELECT [DefaultValue] FROM [TORDENIA_EXTENSION_PARAMETER] WHERE [Code] = 'MOV_RPGE.MOV_RGCO' AND [GeneralParameterCode] = 'MOV_RGCO'"));

            Assert.Equal("N", Sql(db, "SELECT [DefaultValue] FROM [USER_FIELD] WHERE [TableName] = 'OCRD' AND [FieldName] = 'U_TORDENIA_MOV_ALLOWALL'"));
            // A row inserted without the user field receives its default N, which shows the
            // installer added the column to OCRD as well as registering it.
            Sql(db, "INSERT INTO [OCRD] ([CardCode]) VALUES ('C1')");
            Assert.Equal("N", Sql(db, "SELECT [U_TORDENIA_MOV_ALLOWALL] FROM [OCRD] WHERE [CardCode] = 'C1'"));

            // The user table is both registered in USER_TABLE and created as a real table.
            Assert.Equal(1L, Sql(db, "SELECT COUNT(*) FROM [USER_TABLE] WHERE [TableName] = '@TORDENIA_MOV_CARRI'"));
            Assert.Equal(1L, Sql(db, "SELECT COUNT(*) FROM sqlite_master WHERE [type] = 'table' AND [name] = '@TORDENIA_MOV_CARRI'"));
            // The config default is a Windows path; tests that write files point it at their own
            // folder.
            Assert.Equal(@"C:\Fensanix\Interface\In", Sql(db, "SELECT [ConfigValue] FROM [TORDENIA_CONFIG] WHERE [Code] = 'IM_O_CP'"));
            Assert.Equal(1L, Sql(db, "SELECT COUNT(*) FROM sqlite_master WHERE [type] = 'table' AND [name] = 'TORDENIA_MOV_PLCD'"));
            Assert.Equal(3L, Sql(db, $"SELECT COUNT(*) FROM sqlite_master WHERE [type] = 'view' AND [name] IN ({Views})"));
        }

        [Fact]
        public void RerunKeepsChangedConfigAndOverwritesExtension()
        {
            string db = NewDataDir();
            RunInstaller();
            // A changed config value and a changed extension name are set up so the rerun can show
            // which of the two it overwrites.
            Sql(db, "UPDATE [TORDENIA_CONFIG] SET [ConfigValue] = '/data/out' WHERE [Code] = 'IM_O_CP'");
            Sql(db, "UPDATE [TORDENIA_EXTENSION] SET [Name] = 'changed' WHERE [Code] = 'DRL_ISDR'");
            // Dropped so the rerun shows its script stage ran to the end (past the tables that already exist).
            Sql(db, "DROP VIEW [TORDENIA_MOV_ALTERNATE_PACKING]");

            RunInstaller();

            // The edited config value survives the rerun.
            Assert.Equal("/data/out", Sql(db, "SELECT [ConfigValue] FROM [TORDENIA_CONFIG] WHERE [Code] = 'IM_O_CP'"));
            // The extension row is written back with its installed name, and no duplicate
            // extension rows appear.
            Assert.Equal("TORDENIA stock im-/exporter for QualeVik", Sql(db, "SELECT [Name] FROM [TORDENIA_EXTENSION] WHERE [Code] = 'DRL_ISDR'"));
            Assert.Equal(18L, Sql(db, "SELECT COUNT(*) FROM [TORDENIA_EXTENSION]"));
            Assert.Equal(3L, Sql(db, $"SELECT COUNT(*) FROM sqlite_master WHERE [type] = 'view' AND [name] IN ({Views})"));
        }
    }
}
