// Stand-in of the WMS interface service's import handler for quality-status changes, and the extension parameters it hands to importers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;

namespace Host
{
    /// <summary>
    /// The input folder comes from the command, the archive and error folders from the configs IM_O_ACP and IM_O_ECP.
    /// Each file is imported as one quality-status change and then moved to the archive folder, or to the error folder
    /// when the import throws.
    /// </summary>
    public class StockQSChangeImportHandler : IInterfaceImportHandler
    {
        private readonly string m_folder;
        private readonly ITordeniaStockQSChangeInterface m_importer;
        private readonly TordeniaDbConnection m_conn;

        public StockQSChangeImportHandler(string folder, ITordeniaStockQSChangeInterface importer, TordeniaDbConnection conn)
        {
            m_folder = folder;
            m_importer = importer;
            m_conn = conn;
        }

        public string InputPath { get; private set; }
        public string ArchivePath { get; private set; }
        public string ErrorPath { get; private set; }

        public void SetDefaultPaths()
        {
            InputPath = m_folder;
            ArchivePath = Program.Config("IM_O_ACP", m_conn);
            ErrorPath = Program.Config("IM_O_ECP", m_conn);
        }

        public void Process(string filePath, object data)
        {
            string folder = ArchivePath;
            try
            {
                Console.WriteLine($"{filePath}: move {m_importer.ImportStockQSChangeFile(this, filePath, data, m_conn)}");
            }
            catch (Exception ex)
            {
                folder = ErrorPath;
                Console.WriteLine($"{filePath}: error: {ex.Message}");
            }
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Path.GetFileName(filePath));
            if (File.Exists(target))
                File.Delete(target);
            File.Move(filePath, target);
        }
    }

    public static partial class Program
    {
        /// <summary>The extension's parameters with their values, keyed by their general parameter code (else their own code).</summary>
        public static IDictionary<string, TordeniaParameterValue> ExtensionParameters(string code, TordeniaDbConnection conn) =>
            new TordeniaExtensionParameterProvider(conn).GetParametersOfExtension(code).ToDictionary(
                p => string.IsNullOrEmpty(p.GeneralParameterCode) ? p.Code : p.GeneralParameterCode,
                p => new TordeniaParameterValue { Code = p.Code, ConvertorCode = p.ConvertorCode, Value = p.DefaultValue });
    }
}
