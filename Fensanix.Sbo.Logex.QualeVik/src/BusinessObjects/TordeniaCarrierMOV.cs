/*
 * Maps the master data user table @TORDENIA_MOV_CARRI, and a user-defined object of the same name,
 * to a class with only the built-in Code and Name columns. The object allows a default form and
 * Find.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects
{
    [SboTableDefinition("@TORDENIA_MOV_CARRI", "Available Carriers", SboUserTableType.MasterData)]
    [SboUserDefinedObject("@TORDENIA_MOV_CARRI", "Available Carriers", CanCreateDefaultForm = true, CanFind = true)]
    public class TordeniaCarrierMOV
    {
        /// <summary>
        /// Built-in primary key column, not a U_ user field.
        /// </summary>
        [SboColumnDefinition("Code", "Code", SboFieldType.dt_SHORT_TEXT, IsUserField = false, IsPrimaryKey = true)]
        [SboUserDefinedObjectField(true)]
        public string Code { get; set; }

        [SboColumnDefinition("Name", "Name", SboFieldType.dt_SHORT_TEXT, IsUserField = false)]
        [SboUserDefinedObjectField(true)]
        public string Name { get; set; }
    }
}
