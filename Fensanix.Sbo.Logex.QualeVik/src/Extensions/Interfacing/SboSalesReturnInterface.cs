/*
 * Exports a sales return as an XML sales order confirmation with header totals and priced lines.
 * Export queries the return once and builds SalesOrderHeader from the first row, including net,
 * discount, VAT and gross totals. It then merges the pipe-separated batch parts of all rows by
 * description, best-before date, batch and quality code. It writes one SalesOrderLine per merged
 * entry, scaling line total and line VAT by that entry's share of its row quantity. The overload
 * taking SboSalesReturnData forwards its DocEntry, while GetFiles and ImportSalesReturn throw
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
  public class SboSalesReturnInterface : ISboSalesReturnInterface
  {
    #region Constants

    private static class Definitions
    {
      public const String DATE_FORMAT = "yyyyMMdd";
    }

    #endregion Constants

    #region Fields

    private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion Fields

    /// <summary>
    /// Header values and the file name come from the first row, which the loop also processes as a
    /// line. Export has a single return statement, which returns true, so errors reach the caller
    /// only as exceptions.
    /// </summary>
    public Boolean Export(Int32 docEntry, out Byte[] fileBytes, out String fileName, TordeniaDbConnection conn)
    {
      XmlDocument xmlDocument = new XmlDocument();

      // get Header&Detail data
      String sqlTordeniaGsnHeader = SboCommands.GetQueryGetSalesReturnData(docEntry, conn.DbCultureInfo);
      using (ISboRecordset sboRecordset = SboRecordsetHelper.RunQuery(s_log, sqlTordeniaGsnHeader, conn, null))
      {
        fileBytes = null;
        // The name is the ROC_RETURN_ prefix, DocNum and a timestamp down to hundredths of a
        // second. DocNum is read before any EoF check.
        fileName = string.Format("ROC_RETURN_{0}_{1:yyyyMMddHHmmssff}.XML", sboRecordset["DocNum"], DateTime.Now);

        XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
        xmlDocument.AppendChild(xmldecl);

        //BROOT NODE

        XmlElement despatchConfirmation = xmlDocument.CreateElement("SalesOrderConfirmation");
        xmlDocument.AppendChild(despatchConfirmation);

        //Header Document Node

        XmlElement despatchHeader = xmlDocument.CreateElement("SalesOrderHeader");
        despatchConfirmation.AppendChild(despatchHeader);

        XmlElement tmpNode;

        tmpNode = xmlDocument.CreateElement("orderNumber");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(sboRecordset["NumAtCard"])));

        tmpNode = xmlDocument.CreateElement("localPrincipalID");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(sboRecordset["U_TORDENIA_DR_IMSC"])));

        tmpNode = xmlDocument.CreateElement("scheduledDeliveryDate");
        despatchHeader.AppendChild(tmpNode);
        // Dates become eight digits, year first, through DATE_FORMAT.
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<DateTime>("DocDueDate").ToString(Definitions.DATE_FORMAT)));

        tmpNode = xmlDocument.CreateElement("shipToCustomerNumber");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(sboRecordset["CardCode"])));

        tmpNode = xmlDocument.CreateElement("deliveryNoteNumber");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(sboRecordset["DocNum"])));

        tmpNode = xmlDocument.CreateElement("numberOfPackages");

        tmpNode = xmlDocument.CreateElement("despatchDate");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<DateTime>("DocDate").ToString(Definitions.DATE_FORMAT)));

        // All four header amounts come from the first row and are written through XmlConvert, so
        // they are culture-independent.
        Double orderDiscount = sboRecordset.GetTypedValue<Double>("DiscSum");
        Double orderVATOrigin = sboRecordset.GetTypedValue<Double>("VatSum");
        Double orderTotalOrigin = sboRecordset.GetTypedValue<Double>("DocTotal");
        // Net total is document total minus VAT, the discount being off the total already, e.g.
        // DocTotal 121, VatSum 21, DiscSum 5 gives 100.
        Double orderTotalNetto = orderTotalOrigin - orderVATOrigin;

        tmpNode = xmlDocument.CreateElement("TotalNetto");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(orderTotalNetto)));

        tmpNode = xmlDocument.CreateElement("TotalDiscount");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(orderDiscount)));

        tmpNode = xmlDocument.CreateElement("TotalVAT");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(orderVATOrigin)));

        tmpNode = xmlDocument.CreateElement("TotalBruto");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(orderTotalOrigin)));

        tmpNode = xmlDocument.CreateElement("CommentHeaderText");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("Comments")));

        //Detail Lines Node

        XmlElement despatchLineList = xmlDocument.CreateElement("SalesOrderLineList");
        despatchConfirmation.AppendChild(despatchLineList);

        // The key is description/best-before/batch/quality code. A repeated key only adds its
        // quantity, and every other field keeps the values of the first part seen.
        TordeniaSortedDictionary<string, SboSalesReturnLineData> lines = new TordeniaSortedDictionary<string, SboSalesReturnLineData>();

        while (!sboRecordset.EoF)
        {
          // The fields are split on '|' and matched by position. The batch, best-before and
          // quality fields need at least as many parts as the quantity field, or indexing throws
          // IndexOutOfRangeException.
          string[] quantityArray = Convert.ToString(sboRecordset["U_TORDENIA_QUAN"]).Split('|');
          string[] batchNrArray = Convert.ToString(sboRecordset["U_TORDENIA_BATC"]).Split('|');
          string[] bbdArray = Convert.ToString(sboRecordset["U_TORDENIA_BBDT"]).Split('|');
          string[] qscArray = Convert.ToString(sboRecordset["U_TORDENIA_QYSC"]).Split('|');

          for (int i = 0; i < quantityArray.Length; i++) // group also by date
          {
            string itemDescr = Convert.ToString(sboRecordset["Dscription"]);
            // For "3|2" the parts 3 and 2 are parsed with the invariant culture. A single or empty
            // quantity field falls back to the row's Quantity column instead.
            Double quantity = quantityArray.Length > 1 ? Convert.ToDouble(quantityArray[i], System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDouble(sboRecordset["Quantity"]);

            // ItemCode is not in the key, so rows with equal description, best-before, batch and
            // quality code merge even when their item codes differ.
            String key = String.Format("{0}/{1}/{2}/{3}", itemDescr, bbdArray[i], batchNrArray[i], qscArray[i]);

            if (lines.ContainsKey(key))
            {
              lines[key].Quantity += quantity;
            }
            else
            {
              SboSalesReturnLineData lineData = new SboSalesReturnLineData();
              lineData.ItemCode = Convert.ToString(sboRecordset["ItemCode"]);
              lineData.ItemDescr = itemDescr;
              lineData.BatchNr = batchNrArray[i];
              lineData.BestBeforeDate = bbdArray[i];
              lineData.Quantity = quantity;
              lineData.Uom = Convert.ToString(sboRecordset["unitMsr"]);
              lineData.QualityStatusCode = qscArray[i];
              // The row's full quantity is kept so the part's share can be computed later. When
              // parts from several rows merge, this stays the first row's value while Quantity is
              // summed.
              lineData.TotalQuantity = sboRecordset.GetTypedValue<Double>("Quantity");
              lineData.UnitPrice = sboRecordset.GetTypedValue<Double>("PriceBefDi");
              lineData.Discount = sboRecordset.GetTypedValue<Double>("DiscPrcnt");
              lineData.UnitPriceWithDiscount = sboRecordset.GetTypedValue<Double>("Price");
              lineData.LineTotal = sboRecordset.GetTypedValue<Double>("LineTotal");
              lineData.VATPercentage = sboRecordset.GetTypedValue<Double>("VatPrcnt");
              lineData.LineVAT = sboRecordset.GetTypedValue<Double>("LineVat");
              // Unlike the Int32 order line number, the batch line number is stored as whatever
              // text Convert.ToString produces for the column.
              lineData.BatchLineNumber = Convert.ToString(sboRecordset["U_TORDENIA_DR_BAT_LINENUM"]);
              lineData.OrderLineNumber = sboRecordset.GetTypedValue<Int32>("U_TORDENIA_DR_SAL_LINENUM");

              lines.Add(key, lineData);
            }
          }

          // Advancing here is what moves the while loop toward EoF.
          sboRecordset.MoveNext();
        }

        // Lines follow the enumeration order of lines.Values, not the recordset's row order.
        foreach (SboSalesReturnLineData line in lines.Values)
        {
          XmlElement despatchLine = xmlDocument.CreateElement("SalesOrderLine");
          despatchLineList.AppendChild(despatchLine);

          XmlElement let;

          let = xmlDocument.CreateElement("orderLineNumber");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(line.OrderLineNumber)));

          let = xmlDocument.CreateElement("batchLineNumber");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(line.BatchLineNumber)));

          let = xmlDocument.CreateElement("sku");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.ItemCode));

          let = xmlDocument.CreateElement("uom");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.Uom));

          let = xmlDocument.CreateElement("quantity");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(line.Quantity)));

          let = xmlDocument.CreateElement("batch");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.BatchNr));

          let = xmlDocument.CreateElement("expiryDate");
          despatchLine.AppendChild(let);
          // Only an exact yyyyMMdd part parses; anything else throws FormatException. An empty
          // part leaves an empty expiryDate element.
          if (!String.IsNullOrEmpty(line.BestBeforeDate))
          {
            let.AppendChild(xmlDocument.CreateTextNode(DateTime.ParseExact(line.BestBeforeDate, "yyyyMMdd", null).ToString(Definitions.DATE_FORMAT)));
          }
          else
          {
            let.AppendChild(xmlDocument.CreateTextNode(""));
          }

          let = xmlDocument.CreateElement("unitPrice");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(line.UnitPrice)));

          let = xmlDocument.CreateElement("Discount");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(line.Discount)));

          let = xmlDocument.CreateElement("unitPriceWithoutDiscount");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(line.UnitPriceWithDiscount)));

          // The row amounts are scaled by the merged quantity's share of the row quantity.
          // LineTotal 50 with TotalQuantity 10 and a merged quantity of 4 gives a ratio of 0.4 and
          // a lineTotal of 20. A TotalQuantity of 0 makes the double division produce NaN or an
          // infinity, which XmlConvert writes as NaN, INF or -INF.
          Double lineQuantityRatio = line.Quantity / line.TotalQuantity;
          let = xmlDocument.CreateElement("lineTotal");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(Math.Round((line.LineTotal * lineQuantityRatio), 2))));

          let = xmlDocument.CreateElement("VATPercent");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(line.VATPercentage)));

          let = xmlDocument.CreateElement("LineVAT");
          despatchLine.AppendChild(let);
          // The same ratio scales the VAT amount, so LineVat 10.5 at a ratio of 0.4 gives 4.2
          // after rounding to two decimals.
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(Math.Round((line.LineVAT * lineQuantityRatio), 2))));

          let = xmlDocument.CreateElement("itemDescription");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.ItemDescr));
        }
      }

      MemoryStream memoryStream = new MemoryStream(16 * 1024);
      // Encoding.UTF8 makes the writer emit a byte order mark before the XML declaration.
      XmlTextWriter xw = new XmlTextWriter(memoryStream, Encoding.UTF8);
      xmlDocument.Save(xw);
      // Flush moves the writer's buffered output into the memory stream so ToArray returns the
      // complete document.
      xw.Flush();

      fileBytes = memoryStream.ToArray();

      return true;
    }

    #region Helper classes

    /// <summary>
    /// Holds one merged return line for this export, including the row amounts that the price and
    /// VAT elements scale. Quantity is the only field that changes after the entry is created.
    /// </summary>
    private class SboSalesReturnLineData
    {
      #region Fields

      public String ItemCode;
      public String ItemDescr;
      public String BatchNr;
      public String BestBeforeDate;
      public Double Quantity;
      public String Uom;
      public String QualityStatusCode;
      public Int32 OrderLineNumber;
      /// <summary>
      /// BatchLineNumber is a string here, matching the Convert.ToString assignment in Export.
      /// </summary>
      public String BatchLineNumber;
      public Double UnitPrice;
      public Double UnitPriceWithDiscount;
      public Double Discount;
      public Double LineTotal;
      public Double VATPercentage;
      public Double LineVAT;
      public Double TotalQuantity;

      #endregion Fields
    }

    #endregion Helper classes

    #region Implementation of ISboSalesReturnInterface

    /// <summary>
    /// This interface member always throws NotSupportedException, so this class provides no file
    /// listing.
    /// </summary>
    public String[] GetFiles(String inputPath)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Importing a sales return is not supported here, and every call throws NotSupportedException.
    /// </summary>
    public Int32 ImportSalesReturn(String filePath, SboConnection conn)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Only DocEntry is taken from the passed data. Everything else is read again by the query
    /// inside the Int32 overload.
    /// </summary>
    public bool Export(SboSalesReturnData docEntry, out byte[] fileBytes, out string fileName, TordeniaDbConnection conn)
    {
      return Export(docEntry.DocEntry, out fileBytes, out fileName, conn);
    }

    #endregion Implementation of ISboSalesReturnInterface
  }
}
