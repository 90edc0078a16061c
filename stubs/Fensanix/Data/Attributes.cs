// Stand-in of the maker's framework: the attributes that map classes onto tables and columns.
using System;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions
{
    /// <summary>Field types; the code spells several of them in more than one way.</summary>
    public enum SboFieldType
    {
        Alpha,
        db_Alpha = Alpha,
        dt_SHORT_TEXT = Alpha,
        Memo,
        db_Memo = Memo,
        Number,
        db_Numeric = Number,
        dt_INT = Number,
        Float,
        Date,
    }

    public enum SboFieldSubType
    {
        None,
        NONE = None,
    }

    public enum SboUserTableType
    {
        MasterData,
        Document,
        NoObject,
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables
{
    /// <summary>The columns every master-data user table has.</summary>
    public class SboUserTableMasterDataColumns
    {
        public static class Code { public const string NAME = "Code"; }
        public static class Name { public const string NAME = "Name"; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Attributes
{
    public struct SboValidValue
    {
        public string Value { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class SboTableDefinitionAttribute : Attribute
    {
        public SboTableDefinitionAttribute(string name) { Name = name; }
        public SboTableDefinitionAttribute(string name, string description, SboUserTableType tableType)
        {
            Name = name;
            Description = description;
            TableType = tableType;
        }
        public string Name { get; }
        public string Description { get; }
        public SboUserTableType TableType { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SboColumnDefinitionAttribute : Attribute
    {
        public SboColumnDefinitionAttribute(string name) { Name = name; }
        public SboColumnDefinitionAttribute(string name, string description, SboFieldType fieldType, int size = 0, SboFieldSubType subType = SboFieldSubType.None)
        {
            Name = name;
            Description = description;
            FieldType = fieldType;
            Size = size;
            SubType = subType;
        }
        public string Name { get; }
        public string Description { get; }
        public SboFieldType FieldType { get; }
        public int Size { get; }
        public SboFieldSubType SubType { get; }
        public bool IsUserField { get; set; } = true;
        public bool IsPrimaryKey { get; set; }
        public bool IsMandatory { get; set; }
        public string DefaultValue { get; set; }
        public Type SboBOColumnConverterType { get; set; }
        public SboValidValue[] ValidColumnValues { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboObjectTypeAttribute : Attribute
    {
        public SboObjectTypeAttribute(string objectType) { ObjectType = objectType; }
        public string ObjectType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboBusinessObjectAttribute : Attribute
    {
        public SboBusinessObjectAttribute(Type providerType, bool hasInternalKey)
        {
            ProviderType = providerType;
            HasInternalKey = hasInternalKey;
        }
        public Type ProviderType { get; }
        public bool HasInternalKey { get; }
        public int TordeniaBoStyleVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboUserDefinedObjectAttribute : Attribute
    {
        public SboUserDefinedObjectAttribute(string tableName, string name)
        {
            TableName = tableName;
            Name = name;
        }
        public string TableName { get; }
        public string Name { get; }
        public bool CanCreateDefaultForm { get; set; }
        public bool CanFind { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SboUserDefinedObjectFieldAttribute : Attribute
    {
        public SboUserDefinedObjectFieldAttribute(bool showInFindForm, bool showInDefaultForm = false)
        {
            ShowInFindForm = showInFindForm;
            ShowInDefaultForm = showInDefaultForm;
        }
        public bool ShowInFindForm { get; }
        public bool ShowInDefaultForm { get; }
    }

    /// <summary>Names the class whose column descriptions document a table definition.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SboCertificationDocGenColumnDescrAttribute : Attribute
    {
        public SboCertificationDocGenColumnDescrAttribute(Type columnsType) { ColumnsType = columnsType; }
        public Type ColumnsType { get; }
    }
}
