/*
 * Names the user table that holds tracking number ranges and the columns each range row carries on
 * top of the inherited master data columns. Those columns are a short prefix, a start and end
 * bound, and the current number within the range. All three numeric columns share one type and
 * size.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines a range and contains an incremented number that shows the current sequence 
    /// for a tracking number (Fase 2).
    /// </summary>
    [SboCertificationDocGenColumnDescrAttribute(typeof(SboUserTableMasterDataColumns))]
    public static class TordeniaTrackingNumberTableMOV
    { 
        public const string NAME = "@TORDENIA_MOV_TRACR";
        public const string DESCR = "Tracking number range";

        public class Columns : SboUserTableMasterDataColumns
        {
            /// <summary>
            /// SIZE limits the prefix to two characters, so a longer prefix does not fit the field.
            /// </summary>
            public static class Prefix
            {
                public const string NAME = "U_TORDENIA_PREF";
                public const string DESCR = "Prefix";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 2;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// StartRange, EndRange and CurrentNumber all use the Number type with size 11, so any
            /// value between the two bounds fits CurrentNumber as well.
            /// </summary>
            public static class StartRange
            {
                public const string NAME = "U_TORDENIA_STRA";
                public const string DESCR = "Start range";
                public const SboFieldType TYPE = SboFieldType.Number;
                public const int SIZE = 11;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            public static class EndRange
            {
                public const string NAME = "U_TORDENIA_ENRA";
                public const string DESCR = "End range";
                public const SboFieldType TYPE = SboFieldType.Number;
                public const int SIZE = 11;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }

            /// <summary>
            /// Holds the sequence value reached so far, which stays in step with the StartRange and
            /// EndRange columns of the same row.
            /// </summary>
            public static class CurrentNumber
            {
                public const string NAME = "U_TORDENIA_CURR";
                public const string DESCR = "Current number";
                public const SboFieldType TYPE = SboFieldType.Number;
                public const int SIZE = 11;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.NONE;
            }
        }
    }
}
