// Stand-in of the maker's framework: the interfaces the WMS interface service calls on registered extensions.
using System;
using System.Collections.Generic;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;

namespace Fensanix.Foundation.Data.Sbo
{
    /// <summary>Hands one finished file to the caller, which writes it (into customPath when one is given).</summary>
    public delegate void FileCompleteDelegate(string fileName, byte[] fileBytes, string customPath);
}

namespace Fensanix.Sbo.Logex.Data.Extensions.Interfacing
{
    /// <summary>Hands all finished files (file name to bytes) to the caller at once.</summary>
    public delegate void MultipleFileCompleteDelegate(TordeniaDictionary<string, byte[]> files);

    /// <summary>What the interface service gives an importer: the folders and the processing of one file.</summary>
    public interface IInterfaceImportHandler
    {
        string InputPath { get; }
        void SetDefaultPaths();
        void Process(string filePath, object data);
    }

    public interface ISboPurchaseDeliveryInterface
    {
        bool Export(SboPurchaseDeliveryData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
        string[] GetFiles(string inputPath);
        int ImportPurchaseDelivery(string filePath, SboConnection conn);
    }

    public interface ISboPurchaseOrderInterface
    {
        string[] GetFiles(string inputPath);
        int ImportPurchaseOrder(string filePath, SboConnection conn);
    }

    public interface ISboGoodsIssueInterface
    {
        bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ISboGoodsReceiptInterface
    {
        bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ISboWarehouseTransferInterface
    {
        bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ISboIncomingPaymentInterface
    {
        string[] GetFiles(string inputPath);
        int ImportIncomingPayment(string filePath, SboConnection conn);
    }

    public interface ISboBusinessPartnerInterface
    {
        bool Export(string cardCode, string cardType, TordeniaDbConnection conn, MultipleFileCompleteDelegate multipleFileCompleteDelegate);
        string[] GetFiles(string inputPath);
        void ImportBusinessPartner(string filePath, SboConnection conn);
    }

    public interface ISboSalesOrderInterface
    {
        string[] GetFiles(string inputPath);
        int ImportSalesOrder(string filePath, SboConnection conn);
        bool Export(SboSalesOrderData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ISboSalesInvoiceInterface
    {
        bool Export(SboSalesInvoiceData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
        string[] GetFiles(string inputPath);
        int ImportSalesInvoice(string filePath, SboConnection conn);
    }

    public interface ISboSalesCreditNoteInterface
    {
        bool Export(SboSalesCreditNoteData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
        string[] GetFiles(string inputPath);
        int ImportSalesCreditNote(string filePath, SboConnection conn);
    }

    public interface ISboSalesDeliveryInterface
    {
        bool Export(SboSalesDeliveryData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
        string[] GetFiles(string inputPath);
        int ImportSalesDelivery(string filePath, SboConnection conn);
        bool ExportAll(DateTime deliveryDate, TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate);
    }

    public interface ISboSalesDelivery2Interface
    {
        bool Export(SboSalesDeliveryData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ISboSalesReturnInterface
    {
        string[] GetFiles(string inputPath);
        int ImportSalesReturn(string filePath, SboConnection conn);
        bool Export(SboSalesReturnData data, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ISboSalesReturn2Interface
    {
        bool Export(int docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn);
    }

    public interface ITordeniaStockInterface
    {
        bool Export(TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate);
        bool ExportMove(int moveDocEntry, TordeniaDbConnection conn, FileCompleteDelegate fileCompleteDelegate);
    }

    public interface ITordeniaStockQSChangeInterface
    {
        void ImportStockQSChange(IInterfaceImportHandler importHandler);
        int? ImportStockQSChangeFile(IInterfaceImportHandler importHandler, string filePath, object data, TordeniaDbConnection dbConn);
    }

    public interface ITordeniaSerialNumberInterface
    {
        bool CanImportSerialNumbers(IDictionary<string, TordeniaParameterValue> parameters, string objType, TordeniaDbConnection conn);
        bool ImportSerialNumbers(IDictionary<string, TordeniaParameterValue> parameters, string filePath, string objType, int docEntry, int? lineNum, TordeniaDbConnection conn);
        string GetImportFileExtension(IDictionary<string, TordeniaParameterValue> parameters, string objType, TordeniaDbConnection conn);
    }
}

namespace Fensanix.Sbo.Logex.Data.Generators.ReplenishmentGenerators
{
    public interface IReplenishmentGenerator
    {
        void CreateReplenishOrders(TordeniaDictionary<string, TordeniaParameterValue> parameters, List<string> locationCodes);
    }
}
