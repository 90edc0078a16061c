/*
 * Holds the per-line record and the date format used when exporting purchase delivery lines. Each
 * record carries item, batch, quantity, unit, quality, warehouse and base-line data.
 */
using System.Collections.Generic;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    static class ExportPGRForDelivery
    {
        public class SboPurchaseDeliveryLineData
        {

            public int? ItriKey;
            public string ItemCode;
            public string ItemDescr;
            public string BatchNr;
            public string BatchNr2;
            /// <summary>
            /// Kept as a string laid out by DATE_FORMAT: four-digit year, two-digit month,
            /// two-digit day, with no separators.
            /// </summary>
            public string BestBeforeDate;
            public double Quantity;
            public string Uom;
            public string QualityStatusCode;
            public string AsnID;
            public string FirmName;
            public string WhsCode;
            /// <summary>
            /// Entries are nullable, so the list can hold null base lines next to real line
            /// numbers.
            /// </summary>
            public List<int?> BaseLines;
        }

        public static class Definitions
        {
            public const string DATE_FORMAT = "yyyyMMdd";
        }
    }
}
