/*
 * Exports a sales return as an XML despatch confirmation. Export runs one query for the return and
 * takes header values from the first row. It then walks every row, splits the pipe-separated
 * quantity, batch, best-before and quality fields into parts, and merges parts that share
 * description, best-before date, batch and quality code into one SboSalesReturnLineData. Each
 * merged entry becomes a despatchLine, and the finished document is saved as UTF-8 into fileBytes.
 * Export has a single return statement, which returns true, so failures reach the caller only as
 * exceptions.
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
  public class SboSalesReturn2Interface : ISboSalesReturn2Interface
  {
    #region Constants

    /// <summary>
    /// Every date written to the XML uses this format: DocDueDate, DocDate and the reformatted
    /// best-before parts.
    /// </summary>
    private static class Definitions
    {
      public const String DATE_FORMAT = "yyyyMMdd";
    }

    #endregion Constants

    #region Fields

    private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion Fields

    /// <summary>
    /// The header elements are read before the line loop starts, so they come from the first row.
    /// The loop then processes that same row as a line, so the first row feeds both the header and
    /// the lines.
    /// </summary>
    public Boolean Export(Int32 docEntry, out Byte[] fileBytes, out String fileName, TordeniaDbConnection conn)
    {
      XmlDocument xmlDocument = new XmlDocument();

      // get Header&Detail data
      String sqlTordeniaGsnHeader = SboCommands.GetQueryGetSalesReturnData(docEntry, conn.DbCultureInfo);
      using (ISboRecordset sboRecordset = SboRecordsetHelper.RunQuery(s_log, sqlTordeniaGsnHeader, conn, null))
      {
        fileBytes = null;
        // DocNum is read from the current row before any EoF check. The name combines the
        // DSP_RETURN_ prefix, the document number and a timestamp to hundredths of a second.
        fileName = string.Format("DSP_RETURN_{0}_{1:yyyyMMddHHmmssff}.XML", sboRecordset["DocNum"], DateTime.Now);

        XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
        xmlDocument.AppendChild(xmldecl);

        //BROOT NODE

        XmlElement despatchConfirmation = xmlDocument.CreateElement("despatchConfirmation");
        xmlDocument.AppendChild(despatchConfirmation);

        //Header Document Node

        XmlElement despatchHeader = xmlDocument.CreateElement("despatchHeader");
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
        // GetTypedValue<DateTime> followed by DATE_FORMAT gives eight digits, year first, with no
        // separators and no time part.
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

        tmpNode = xmlDocument.CreateElement("CommentHeaderText");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("Comments")));

        tmpNode = xmlDocument.CreateElement("trackingNumber");
        despatchHeader.AppendChild(tmpNode);
        // The tracking number and TextField1 to TextField10 copy the user fields
        // U_TORDENIA_MOV_TRAC and TXT01 to TXT10 one-to-one, in the same order.
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TRAC")));

        tmpNode = xmlDocument.CreateElement("TextField1");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT01")));

        tmpNode = xmlDocument.CreateElement("TextField2");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT02")));

        tmpNode = xmlDocument.CreateElement("TextField3");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT03")));

        tmpNode = xmlDocument.CreateElement("TextField4");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT04")));

        tmpNode = xmlDocument.CreateElement("TextField5");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT05")));

        tmpNode = xmlDocument.CreateElement("TextField6");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT06")));

        tmpNode = xmlDocument.CreateElement("TextField7");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT07")));

        tmpNode = xmlDocument.CreateElement("TextField8");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT08")));

        tmpNode = xmlDocument.CreateElement("TextField9");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT09")));

        tmpNode = xmlDocument.CreateElement("TextField10");
        despatchHeader.AppendChild(tmpNode);
        tmpNode.AppendChild(xmlDocument.CreateTextNode(sboRecordset.GetTypedValue<string>("U_TORDENIA_MOV_TXT10")));

        //Detail Lines Node

        XmlElement despatchLineList = xmlDocument.CreateElement("despatchLineList");
        despatchConfirmation.AppendChild(despatchLineList);

        // The key joins description, best-before, batch and quality code. The first part seen for
        // a key supplies every field of the entry. Later parts with the same key only add to
        // Quantity.
        TordeniaSortedDictionary<string, SboSalesReturnLineData> lines = new TordeniaSortedDictionary<string, SboSalesReturnLineData>();

        while (!sboRecordset.EoF)
        {
          // Each user field holds '|'-separated values, one per batch part, and parts are matched
          // by position. The batch, best-before and quality fields must split into at least as
          // many parts as the quantity field; if any has fewer, indexing throws
          // IndexOutOfRangeException.
          string[] quantityArray = Convert.ToString(sboRecordset["U_TORDENIA_QUAN"]).Split('|');
          string[] batchNrArray = Convert.ToString(sboRecordset["U_TORDENIA_BATC"]).Split('|');
          string[] bbdArray = Convert.ToString(sboRecordset["U_TORDENIA_BBDT"]).Split('|');
          string[] qscArray = Convert.ToString(sboRecordset["U_TORDENIA_QYSC"]).Split('|');

          for (int i = 0; i < quantityArray.Length; i++) // group also by date
          {
            string itemDescr = Convert.ToString(sboRecordset["Dscription"]);
            // With two or more parts, each part is parsed with the invariant culture, so "2.5|1"
            // gives 2.5 and then 1. With a single part, including an empty field, the row's
            // Quantity column is used and the user field is not parsed.
            Double quantity = quantityArray.Length > 1 ? Convert.ToDouble(quantityArray[i], System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDouble(sboRecordset["Quantity"]);
            // ItemCode is not part of the key. Two rows with description Widget and the same
            // best-before, batch L1 and quality parts therefore merge into one line, keeping the
            // first row's ItemCode.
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
              lineData.TotalQuantity = sboRecordset.GetTypedValue<Double>("Quantity");
              lineData.UnitPrice = sboRecordset.GetTypedValue<Double>("PriceBefDi");
              lineData.Discount = sboRecordset.GetTypedValue<Double>("DiscPrcnt");
              lineData.UnitPriceWithDiscount = sboRecordset.GetTypedValue<Double>("Price");
              lineData.LineTotal = sboRecordset.GetTypedValue<Double>("LineTotal");
              lineData.VATPercentage = sboRecordset.GetTypedValue<Double>("VatPrcnt");
              lineData.LineVAT = sboRecordset.GetTypedValue<Double>("LineVat");
              // Both line numbers are read as Int32 through GetTypedValue and are written back as
              // text by Convert.ToString.
              lineData.BatchLineNumber = sboRecordset.GetTypedValue<Int32>("U_TORDENIA_DR_BAT_LINENUM");
              lineData.OrderLineNumber = sboRecordset.GetTypedValue<Int32>("U_TORDENIA_DR_SAL_LINENUM");

              lines.Add(key, lineData);
            }
          }

          // Without MoveNext the while loop would never reach EoF. The loop ends after the last
          // row.
          sboRecordset.MoveNext();
        }

        // Lines are written in the order lines.Values enumerates them, which need not match the
        // recordset's row order.
        foreach (SboSalesReturnLineData line in lines.Values)
        {
          XmlElement despatchLine = xmlDocument.CreateElement("despatchLine");
          despatchLineList.AppendChild(despatchLine);

          XmlElement let;

          let = xmlDocument.CreateElement("orderLineNumber");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(line.OrderLineNumber))); //lineNum

          let = xmlDocument.CreateElement("batchLineNumber");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(Convert.ToString(line.BatchLineNumber)));

          let = xmlDocument.CreateElement("sku");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.ItemCode)); //itemCode

          let = xmlDocument.CreateElement("uom");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.Uom));

          let = xmlDocument.CreateElement("quantity");
          despatchLine.AppendChild(let);
          // XmlConvert.ToString formats numbers independently of culture, so 2.5 is always written
          // with a dot.
          let.AppendChild(xmlDocument.CreateTextNode(XmlConvert.ToString(line.Quantity)));

          let = xmlDocument.CreateElement("batch");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.BatchNr)); //batch

          let = xmlDocument.CreateElement("expiryDate");
          despatchLine.AppendChild(let);
          // ParseExact accepts only an exact yyyyMMdd part and throws FormatException otherwise.
          // This round trip therefore checks the value and writes it back in DATE_FORMAT.
          if (!String.IsNullOrEmpty(line.BestBeforeDate))
          {
            let.AppendChild(xmlDocument.CreateTextNode(DateTime.ParseExact(line.BestBeforeDate, "yyyyMMdd", null).ToString(Definitions.DATE_FORMAT)));
          }
          else
          {
            // The empty text node gives the element a child, so it is written with separate
            // opening and closing tags rather than self-closed.
            let.AppendChild(xmlDocument.CreateTextNode(""));
          }

          let = xmlDocument.CreateElement("itemDescription");
          despatchLine.AppendChild(let);
          let.AppendChild(xmlDocument.CreateTextNode(line.ItemDescr)); //dscription
        }
      }

      MemoryStream memoryStream = new MemoryStream(16 * 1024);
      // Encoding.UTF8 carries a byte order mark preamble, which the writer emits at the start of
      // the stream, ahead of the declaration created above.
      XmlTextWriter xw = new XmlTextWriter(memoryStream, Encoding.UTF8);
      xmlDocument.Save(xw);
      // XmlTextWriter buffers its output, and Flush moves it into the memory stream before ToArray
      // copies the bytes.
      xw.Flush();

      fileBytes = memoryStream.ToArray();

      return true;
    }

    #region Helper classes

    /// <summary>
    /// Holds one merged return line. Quantity accumulates across parts with the same key, and every
    /// other field comes from the first part seen for that key.
    /// </summary>
    private class SboSalesReturnLineData
    {
      #region Fields

      public string ItemCode;
      public string ItemDescr;
      public string BatchNr;
      public string BestBeforeDate;
      public double Quantity;
      public string Uom;
      public string QualityStatusCode;
      public int OrderLineNumber;
      public int BatchLineNumber;
      public double UnitPrice;
      public double UnitPriceWithDiscount;
      public double Discount;
      public double LineTotal;
      public double VATPercentage;
      public double LineVAT;
      public double TotalQuantity;

      #endregion Fields
    }

    #endregion Helper classes
  }
}
