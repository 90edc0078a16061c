/*
 * Maps the master data table @TORDENIA_MOV_TRACR, and a user-defined object of the same name, to a
 * number range record. It holds the built-in Code and Name plus four user fields for start, end,
 * current number and a two-character prefix. Only the columns are declared here. No code in this
 * class advances CurrentNumber or checks it against StartRange and EndRange.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects
{
    [SboTableDefinition("@TORDENIA_MOV_TRACR", "Tracking number range", SboUserTableType.MasterData)]
    [SboUserDefinedObject("@TORDENIA_MOV_TRACR", "Tracking number range", CanCreateDefaultForm = true, CanFind = true)]
    public class TordeniaTrackingNumberMOV
    {
        [SboColumnDefinition("Code", "Code", SboFieldType.dt_SHORT_TEXT, IsUserField = false, IsPrimaryKey = true)]
        [SboUserDefinedObjectField(true)]
        public string Code { get; set; }

        [SboColumnDefinition("Name", "Name", SboFieldType.dt_SHORT_TEXT, IsUserField = false)]
        [SboUserDefinedObjectField(true)]
        public string Name { get; set; }

        /// <summary>
        /// The column is declared with size 11, but the C# property is an int, so only values up to
        /// int.MaxValue can be held.
        /// </summary>
        [SboColumnDefinition("U_TORDENIA_STRA", "Start range", SboFieldType.dt_INT, 11, SboFieldSubType.None)]
        [SboUserDefinedObjectField(true, true)]
        public int StartRange { get; set; }

        [SboColumnDefinition("U_TORDENIA_ENRA", "End range", SboFieldType.dt_INT, 11, SboFieldSubType.None)]
        [SboUserDefinedObjectField(true, true)]
        public int EndRange { get; set; }

        [SboColumnDefinition("U_TORDENIA_CURR", "Current number", SboFieldType.dt_INT, 11, SboFieldSubType.None)]
        [SboUserDefinedObjectField(true, true)]
        public int CurrentNumber { get; set; }

        /// <summary>
        /// The field size of 2 limits Prefix to two characters.
        /// </summary>
        [SboColumnDefinition("U_TORDENIA_PREF", "Prefix", SboFieldType.dt_SHORT_TEXT, 2, SboFieldSubType.None)]
        [SboUserDefinedObjectField(true, true)]
        public string Prefix { get; set; }
    }
}
