/*
 * Builds a one-line, semicolon-separated export file for a sales delivery, encoded in code page
 * 1252. Export names the file from the document number and the current time, runs the delivery
 * header query through SboCommands and SboRecordsetHelper, and joins columns of the current row
 * with user fields carried by the passed data. When the query yields no row it returns false with
 * fileBytes still null. Otherwise it returns true with the bytes of the single written line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
  public class SboSalesDelivery2Interface : ISboSalesDelivery2Interface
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

    #region ISboSalesDelivery2Interface

    /// <summary>
    /// Only the current row is read and MoveNext is never called, so further rows have no effect.
    /// On the false path fileName has already been set, so callers must check the result before
    /// using fileBytes.
    /// </summary>
    public Boolean Export(SboSalesDeliveryData data, out Byte[] fileBytes, out String fileName, TordeniaDbConnection conn)
    {
      fileBytes = null;
      fileName = null;

      // The timestamp format ends in hundredths of a second: DocNum 1005 exported at 14:03:07.45
      // gives GLS_1005_, then the eight-digit date, then 14030745, then .csv.
      fileName = string.Format("GLS_{0}_{1:yyyyMMddHHmmssff}.csv", data.DocNum, DateTime.Now);

      // The 16 KB capacity only presizes the buffer, and the stream grows if the line is longer.
      MemoryStream memoryStream = new MemoryStream(16 * 1024);
      TextWriter tw = new StreamWriter(memoryStream, Encoding.GetEncoding(1252));

      // get Header&Detail data
      String sqlTordeniaGsnHeader = SboCommands.GetQueryGetSalesDeliveryHeaderData(data.DocEntry, conn.DbCultureInfo);
      using (ISboRecordset sboRecordset = SboRecordsetHelper.RunQuery(s_log, sqlTordeniaGsnHeader, conn, null))
      {
        if (!sboRecordset.EoF)
        {
          StringBuilder lineOut = new StringBuilder();
          // No separator between the two parts: the U_TORDENIA_DR_IMSC value and NumAtCard are written
          // as one field.
          lineOut.AppendFormat("{0}{1};", Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSC"]), data.NumAtCard);
          lineOut.AppendFormat("{0};", sboRecordset.GetTypedValue<string>("CardName"));
          // Street and house number share one field, separated by a single space.
          lineOut.AppendFormat("{0} {1};", sboRecordset.GetTypedValue<string>("StreetS"), sboRecordset.GetTypedValue<string>("StreetNoS"));
          lineOut.AppendFormat("{0};", sboRecordset.GetTypedValue<string>("ZipCodeS"));
          lineOut.AppendFormat("{0};", sboRecordset.GetTypedValue<string>("CityS"));
          lineOut.AppendFormat("{0};", sboRecordset.GetTypedValue<string>("CountryS"));
          lineOut.AppendFormat("{0};", sboRecordset.GetTypedValue<string>("TrnspName"));
          // The fixed 4 comes before the U_TORDENIA_DR_COLLI value, so the column layout is fixed.
          lineOut.AppendFormat("4;{0};", Convert.ToString(data.UserFields["U_TORDENIA_DR_COLLI"]));
          // The last field has no trailing semicolon, so the line ends with the IMSN user field
          // value.
          lineOut.AppendFormat("PCO;100670816;iov {0}", Convert.ToString(data.UserFields["U_TORDENIA_DR_IMSN"]));
          tw.WriteLine(lineOut.ToString());
        }
        else
        {
          return false;
        }
      }

      // StreamWriter buffers text, so it must be flushed before ToArray copies the stream;
      // otherwise the returned bytes could be short or empty.
      tw.Flush();
      fileBytes = memoryStream.ToArray();

      return true;
    }

    #endregion
  }
}
