/*
 * Reads ASN XML files and adds each one as a single new purchase order through the purchase order
 * provider. GetFiles finds the candidate files. ImportPurchaseOrder loads one file, walks the
 * first asnBE element and passes each recognised child down a chain of Read methods. These methods
 * fill one shared order object and its lines in document order. The group header supplies the
 * CardCode, and every asn under asnList adds to the same order. The converted result of AddBO is
 * returned as the new DocEntry. Elements with unknown names are skipped at every level.
 */
using System;
using System.Xml;
using System.IO;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Foundation;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Generics;
using Fensanix.Foundation.Data.Sbo.Utilities;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Holds no instance state; all parsed data travels through the po and line objects passed down
    /// to the Read methods.
    /// </summary>
    public class SboPurchaseOrderInterface : ISboPurchaseOrderInterface
    {
        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Element names matched by the Read methods. Matching is exact and case-sensitive, so
        /// 'Comments' has to be capitalised while every other name starts in lower case.
        /// </summary>
        private static class Definitions
        {
            /// <summary>
            /// Pattern for expectedDeliveryDate: eight digits giving year, month and day. asnExpiry
            /// is never parsed with it.
            /// </summary>
            public const string DATE_FORMAT = "yyyyMMdd";

            public const string ASNGROUPHEADER = "asnGroupHeader";
            public const string PRINCIPAL = "principal";
            public const string LOCALPRINCIPALID = "localPrincipalId";
            public const string ASNLIST = "asnList";
            public const string ASN = "asn";
            public const string ASNHEADER = "asnHeader";
            public const string ASNNUMBER = "asnNumber";
            public const string EXPECTEDDELIVERYDATE = "expectedDeliveryDate";
            public const string COMMENTS = "Comments";
            public const string ASNLINELIST = "asnLineList";
            public const string ASNLINE = "asnLine";
            public const string SKU = "sku";
            public const string SERIAL_NUMBER = "serialNumber";
            public const string QUANTITY = "quantity";
            public const string UOM = "uom";
            public const string ASNLINEID = "asnLineID";
            public const string ASNBATCH = "asnBatch";
            public const string ASNEXPIRY = "asnExpiry";
            public const string WAREHOUSECODE = "warehouseCode";
        }

        #region (public) Import

        /// <summary>
        /// Gets the ASN files in the selected input path.
        /// </summary>
        public string[] GetFiles(string inputPath)
        {
            // Searches only the top level of inputPath, not subfolders, for names starting ASN_
            // and ending .xml.
            return Directory.GetFiles(inputPath, "ASN_*.xml");
        }

        public int ImportPurchaseOrder(string filePath, SboConnection conn)
        {
            int poDocEntry = -1;

            FileInfo fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                throw new FensanixException(FensanixErrors.FileNotFound(s_log, filePath));
            }

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // file.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileInfo.FullName);

            // Only the first asnBE anywhere in the document is read. If there is none, the indexer
            // yields null and the loop below throws a NullReferenceException when it reads
            // FirstChild.
            XmlNode asnBeNode = xmlDoc.GetElementsByTagName("asnBE")[0];

            var poProv = new TordeniaPurchaseOrderProvider(conn);

            // The order object is disposed when the using block ends, after AddBO has run or an
            // exception has left the block.
            using (var po = poProv.GetNewBO())
            {
                po.IsInterfaced = true;
                // Children are handled in document order. Because nothing is saved until the loop
                // ends, an asnGroupHeader placed after the asnList still sets CardCode before
                // AddBO.
                for (XmlNode asnChild = asnBeNode.FirstChild; asnChild != null; asnChild = asnChild.NextSibling)
                {
                    switch (asnChild.Name)
                    {
                        case Definitions.ASNGROUPHEADER:
                            ReadHeaderInfo(asnChild, po, poProv, conn);

                            break;
                        case Definitions.ASNLIST:
                            ReadAsnListInfo(asnChild, po, poProv, conn);
                            break;
                    }
                }

                // AddBO is called once, after every asn has been read. An exception while reading
                // any element leaves the method before this call is reached.
                poDocEntry = Convert.ToInt32(poProv.AddBO(po));
            }
            return poDocEntry;
        }

        #endregion (public) Import

        #region helper methods

        #region private void ReadHeaderInfo(XmlNode headerNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        /// <summary>
        /// Reads Header node data (PrincipalID etc...).
        /// </summary>
        private void ReadHeaderInfo(XmlNode headerNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        {
            // Only principal/localPrincipalId is used. If several are present, the last one read
            // sets CardCode.
            for (XmlNode headerChild = headerNode.FirstChild; headerChild != null; headerChild = headerChild.NextSibling)
            {
                switch (headerChild.Name)
                {
                    case Definitions.PRINCIPAL:
                        for (XmlNode principalChild = headerChild.FirstChild; principalChild != null; principalChild = principalChild.NextSibling)
                        {
                            switch (principalChild.Name)
                            {

                                case Definitions.LOCALPRINCIPALID:
                                    po.CardCode = principalChild.InnerText;
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        #endregion private void ReadHeaderInfo(XmlNode headerNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)

        #region private void ReadAsnListInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        /// <summary>
        /// Reads asnList node data (Asn child nodes etc...).
        /// </summary>
        private void ReadAsnListInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        {
            // Every asn element feeds the same po. A file with several asn elements therefore
            // gives one order holding all their lines, with header fields from the last asn that
            // sets them.
            for (XmlNode listChild = listNode.FirstChild; listChild != null; listChild = listChild.NextSibling)
            {
                switch (listChild.Name)
                {
                    case Definitions.ASN:
                        ReadAsnInfo(listChild, po, poProv, conn);

                        break;
                }
            }
        }

        #endregion private void ReadAsnListInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)

        #region private void ReadAsnInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        /// <summary>
        /// Reads asn node data (any asn child nodes etc...).
        /// </summary>
        private void ReadAsnInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        {
            // asnHeader and asnLineList are handled in whatever order they appear; a second
            // asnHeader overwrites fields set by the first.
            for (XmlNode listChild = listNode.FirstChild; listChild != null; listChild = listChild.NextSibling)
            {
                switch (listChild.Name)
                {
                    case Definitions.ASNHEADER:
                        ReadAsnHeaderInfo(listChild, po, poProv, conn);

                        break;
                    case Definitions.ASNLINELIST:
                        ReadAsnLineListInfo(listChild, po, poProv, conn);

                        break;
                }
            }
        }

        #endregion private void ReadAsnInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)

        #region private void ReadAsnHeaderInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        /// <summary>
        /// Reads asn header node data (Asn Number, Expected Receipt Date etc...).
        /// </summary>
        private void ReadAsnHeaderInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        {
            for (XmlNode listChild = listNode.FirstChild; listChild != null; listChild = listChild.NextSibling)
            {
                switch (listChild.Name)
                {
                    case Definitions.ASNNUMBER:
                        po.NumAtCard = listChild.InnerText;

                        break;
                    case Definitions.EXPECTEDDELIVERYDATE:
                        string date = listChild.InnerText;
                        if (String.IsNullOrEmpty(date))
                        {
                            // Inside the switch, continue moves the loop on to the next sibling.
                            // An empty date therefore leaves DocDueDate as it was.
                            continue;
                        }

                        // Any text that is not exactly yyyyMMdd throws a FormatException and
                        // aborts the whole import.
                        po.DocDueDate = DateTime.ParseExact(date, Definitions.DATE_FORMAT, null);
                        break;
                    case Definitions.COMMENTS:
                        po.Comments = listChild.InnerText;

                        break;
                }
            }
        }

        #endregion private void ReadAsnHeaderInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)

        #region private void ReadAsnLineListInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        /// <summary>
        /// Reads asnLineList node data (AsnLine child nodes etc...).
        /// </summary>
        private void ReadAsnLineListInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        {
            // Each asnLine becomes its own order line, in the order the elements appear.
            for (XmlNode listChild = listNode.FirstChild; listChild != null; listChild = listChild.NextSibling)
            {
                switch (listChild.Name)
                {
                    case Definitions.ASNLINE:
                        ReadAsnLineInfo(listChild, po, poProv, conn);

                        break;
                }
            }
        }

        #endregion private void ReadAsnLineListInfo(XmlNode listNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)

        #region private void ReadAsnLineInfo(XmlNode lineNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        /// <summary>
        /// Reads AsnLine node data (SKU, Quantity etc...).
        /// </summary>
        private void ReadAsnLineInfo(XmlNode lineNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)
        {
            // The line is added to po before its children are read. An asnLine with no recognised
            // children therefore still leaves an empty line on the order.
            TordeniaPurchaseOrderLine line = poProv.GetNewAddedDocumentLine(po);
            for (XmlNode lineChild = lineNode.FirstChild; lineChild != null; lineChild = lineChild.NextSibling)
            {
                switch (lineChild.Name)
                {
                    case Definitions.ASNLINEID:
                        // XmlConvert.ToInt32 throws on an empty or non-integer value, which aborts
                        // the import.
                        line["U_TORDENIA_DR_SAL_LINENUM"] = XmlConvert.ToInt32(lineChild.InnerText);

                        break;

                    case Definitions.ASNBATCH:
                        string batchNumber = lineChild.InnerText;
                        // An empty batch leaves TordeniaBatchNumber1 unset instead of storing an empty
                        // string.
                        if (String.IsNullOrEmpty(batchNumber))
                        {
                            continue;
                        }

                        line.TordeniaBatchNumber1 = batchNumber;
                        break;

                    case Definitions.SKU:
                        // The item's default warehouse is looked up as soon as sku is read. A
                        // warehouseCode element only overrides it when it comes after sku, because
                        // a later sku overwrites WarehouseCode again.
                        line.ItemCode = lineChild.InnerText;
                        line.WarehouseCode = GetWarehouseCode(line.ItemCode, conn);

                        break;
                    case Definitions.WAREHOUSECODE:
                        string warehouseCode = lineChild.InnerText;
                        // An empty warehouseCode keeps whatever the sku lookup stored, which may
                        // be null.
                        if (String.IsNullOrEmpty(warehouseCode))
                        {
                            continue;
                        }

                        line.WarehouseCode = warehouseCode;
                        break;

                    case Definitions.QUANTITY:
                        // Parsed independent of culture, so '12.5' means twelve and a half
                        // whatever the server culture is; empty or malformed text throws.
                        line.Quantity = XmlConvert.ToDouble(lineChild.InnerText);

                        break;

                    case Definitions.ASNEXPIRY:
                        string expireDate = lineChild.InnerText;
                        if (String.IsNullOrEmpty(expireDate))
                        {
                            continue;
                        }

                        // Stored as the raw text, without being parsed or checked against
                        // DATE_FORMAT.
                        line.BestBeforeDate = expireDate;
                        break;

                    case Definitions.SERIAL_NUMBER:
                        // The same serial number goes both to the user field and to
                        // TordeniaSerialNumber. An empty element sets both to an empty string.
                        line["U_TORDENIA_DR_SENU"] = lineChild.InnerText;
                        // Unlike the other optional elements, an empty serialNumber is not
                        // skipped.
                        line.TordeniaSerialNumber = lineChild.InnerText;
                        break;
                }
            }
        }

        #endregion private void ReadAsnLineInfo(XmlNode lineNode, TordeniaPurchaseOrder po, TordeniaPurchaseOrderProvider poProv, SboConnection conn)

        #region private string GetWarehouseCode(string itemCode, SboConnection conn)

        private string GetWarehouseCode(string itemCode, SboConnection conn)
        {
            // The query text is built for the connection's DbTool.
            string qry = SboCommands.GetQueryGetWarehouseCodeForItem(itemCode, conn.DbTool);

            using (ISboRecordset rec = SboRecordsetHelper.RunQuery(s_log, qry, conn, null))
            {
                if (!rec.EoF)
                {
                    // Only the first row's DfltWH is used, even if the query returns more.
                    return rec.GetTypedValue<string>("DfltWH");
                }
            }

            // No matching row gives null, which ReadAsnLineInfo stores as the line's warehouse.
            return null;
        }

        #endregion private string GetWarehouseCode(string itemCode, SboConnection conn)

        #endregion helper methods

    }
}
