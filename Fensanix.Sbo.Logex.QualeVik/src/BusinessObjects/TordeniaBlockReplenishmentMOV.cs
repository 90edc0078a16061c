/*
 * Maps the master data user table @TORDENIA_MOV_BRSL, and a user-defined object of the same name,
 * to a class with only the built-in Code and Name columns. The object is flagged for a default
 * form and for Find.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects
{
    [SboTableDefinition("@TORDENIA_MOV_BRSL", "Replenishment from this storage location is not possible", SboUserTableType.MasterData)]
    [SboUserDefinedObject("@TORDENIA_MOV_BRSL", "Replenishment from this storage location is not possible", CanCreateDefaultForm = true, CanFind = true)]
    public class TordeniaBlockReplenishmentMOV
    {
        /// <summary>
        /// Code is the table's built-in key column, so IsUserField is false.
        /// </summary>
        [SboColumnDefinition("Code", "Code", SboFieldType.dt_SHORT_TEXT, IsUserField = false, IsPrimaryKey = true)]
        [SboUserDefinedObjectField(true)]
        public string Code { get; set; }

        [SboColumnDefinition("Name", "Name", SboFieldType.dt_SHORT_TEXT, IsUserField = false)]
        [SboUserDefinedObjectField(true)]
        public string Name { get; set; }
    }
}
