using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.QualeVik.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Defines item master data table.
    /// </summary>
    public static class TordeniaItemTable
    {
        /// <summary>
        /// Defines item table columns.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// UDF that contains the category of the item.
            /// </summary>
            public static class Categorie
            {
                /// <summary>
                /// Alpha field of size 1, so a category must be a single character.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_CATEGORIE";
                public const string DESCR = "Categorie";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 1;
                public const SboFieldSubType SUB_TYPE = Foundation.Data.Sbo.BusinessObjects.Definitions.SboFieldSubType.NONE;
            }

            /// <summary>
            /// field which is boolean indicate that the itemmaster data DG is needed or not
            /// </summary>
            public static class HasDangerousGoods
            {
                public const string NAME = "U_TORDENIA_DG_EQ";
                public const string DESCR = "Dangerous goods?";
            }

            /// <summary>
            /// Stores only the single-letter codes SOLID and LIQUID below. They decide which
            /// dangerous goods volume field applies to the item: Dg_VolumeSolide or
            /// Dg_VolumeLiquid.
            /// </summary>
            public static class Dg_LiquidOrSolid
            {
                public const string NAME = "U_TORDENIA_DG_LIQSOL";
                public const string DESCR = "Dg liquid or solid";
                /// <summary>
                /// Stored code for a solid item; use it instead of the literal when reading or
                /// writing the field.
                /// </summary>
                public const string SOLID = "S";
                public const string LIQUID = "L";
            }

            /// <summary>
            /// field that contains the national code, this update the item master 
            /// and is needed for the mapping of the item master colete file.
            /// </summary>
            public static class NationalCode
            {
               
                /// <summary>
                /// Alpha field of 50 characters; longer codes cannot be stored.
                /// </summary>
                public const string NAME = "U_TORDENIA_DR_NAT_CODE";
                public const string DESCR = "National code";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 50;
                public const SboFieldSubType SUB_TYPE = Foundation.Data.Sbo.BusinessObjects.Definitions.SboFieldSubType.NONE;
            }

            /// <summary>
            /// Dropdown containing all the possible UN Classification
            /// </summary>
            public static class Dg_Class
            {
                /// <summary>
                /// Values come from the dangerous goods class user table.
                /// </summary>
                public const string NAME = "U_TORDENIA_DG_CLASS";
                public const string DESCR = "Dg Class";
            }

            /// <summary>
            /// Dropdown containing all the possible UN Codes
            /// </summary>
            public static class Dg_UnCode
            {
                /// <summary>
                /// Values come from the dangerous goods UN code user table.
                /// </summary>
                public const string NAME = "U_TORDENIA_DG_UNCODE";
                public const string DESCR = "Dg Un Code";
            }

            /// <summary>
            /// Field that contains the dg packing group
            /// </summary>
            public static class Dg_PackingGroup
            {
                public const string NAME = "U_TORDENIA_DG_PKGGRP";
                public const string DESCR = "Dg package group";
            }

            /// <summary>
            /// Field that contains the dg volume in liquid
            /// </summary>
            public static class Dg_VolumeLiquid
            {
                public const string NAME = "U_TORDENIA_DG_VOLSKU";
                public const string DESCR = "Dg Volume liquid";
            }

            /// <summary>
            /// field that contains the dg volume in solid
            /// </summary>
            public static class Dg_VolumeSolide
            {
                public const string NAME = "U_TORDENIA_DG_VOLKVE";
                public const string DESCR = "Dg Volume solid";
            }            
        }
    }
}
