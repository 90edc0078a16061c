// Stand-in of the maker's framework: extensions, their parameters, configs, user fields, user tables and objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Sbo.Logex.Data.BusinessObjects;

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors
{
    public class SboBooleanConvertor
    {
        /// <summary>"Y" is true, "N" false; anything else (or null) is null.</summary>
        public static bool? ObjectToBooleanOrNull(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (text == "Y") return true;
            if (text == "N") return false;
            return null;
        }
    }
}

namespace Fensanix.Sbo.Logex.Data.BusinessObjects
{
    [SboTableDefinition("TORDENIA_EXTENSION")]
    public class TordeniaExtension : SboBusinessObject
    {
        [SboColumnDefinition("Code")] public string Code { get; set; }
        [SboColumnDefinition("Name")] public string Name { get; set; }
        [SboColumnDefinition("ExtensionTypeCode")] public string ExtensionTypeCode { get; set; }
        [SboColumnDefinition("Type")] public string Type { get; set; }
    }

    [SboTableDefinition("TORDENIA_EXTENSION_PARAMETER")]
    public class TordeniaExtensionParameter : SboBusinessObject
    {
        [SboColumnDefinition("Code")] public string Code { get; set; }
        [SboColumnDefinition("Name")] public string Name { get; set; }
        [SboColumnDefinition("ExtensionCode")] public string ExtensionCode { get; set; }
        [SboColumnDefinition("ConvertorCode")] public string ConvertorCode { get; set; }
        [SboColumnDefinition("DefaultValue")] public string DefaultValue { get; set; }
        [SboColumnDefinition("GeneralParameterCode")] public string GeneralParameterCode { get; set; }
    }

    [SboTableDefinition("TORDENIA_CONFIG")]
    public class TordeniaConfig : SboBusinessObject
    {
        [SboColumnDefinition("Code")] public string Code { get; set; }
        [SboColumnDefinition("Name")] public string Name { get; set; }
        [SboColumnDefinition("ConvertorCode")] public string ConvertorCode { get; set; }
        [SboColumnDefinition("IsSystemConfig")] public bool IsSystemConfig { get; set; }
        [SboColumnDefinition("ConfigValue")] public string ConfigValue { get; set; }
    }

    /// <summary>A workflow as the workflow lookup gives it.</summary>
    public class TordeniaWorkflow
    {
        public string ObjType { get; set; }
        public int InternalKey { get; set; }
    }

    [SboTableDefinition("TORDENIA_WFSC")]
    public class TordeniaWorkflowScript : TordeniaDataInternalKey
    {
        [SboColumnDefinition("Name")] public string Name { get; set; }
        [SboColumnDefinition("ExecutionType")] public string ExecutionType { get; set; }
    }
}

namespace Fensanix.Sbo.Logex.Data.Providers
{
    public class TordeniaExtensionProvider : SboProvider<TordeniaExtension>
    {
        public TordeniaExtensionProvider(TordeniaDbConnection conn) : base(conn) { }
    }

    public class TordeniaExtensionParameterProvider : SboProvider<TordeniaExtensionParameter>
    {
        public TordeniaExtensionParameterProvider(TordeniaDbConnection conn) : base(conn) { }

        public List<TordeniaExtensionParameter> GetParametersOfExtension(string extensionCode) =>
            QueryBOs<TordeniaExtensionParameter>("SELECT * FROM [TORDENIA_EXTENSION_PARAMETER] WHERE [ExtensionCode] = @p0", extensionCode);
    }

    public class TordeniaConfigProvider : SboProvider<TordeniaConfig>
    {
        public TordeniaConfigProvider(TordeniaDbConnection conn) : base(conn) { }
    }

    /// <summary>Workflows are not part of the stand-in; the installer's workflow step is never called.</summary>
    public class TordeniaWorkflowProvider : SboProvider
    {
        public TordeniaWorkflowProvider(TordeniaDbConnection conn) : base(conn) { }
        public TordeniaWorkflow GetWorkflowByName(string name) => throw new NotSupportedException("Workflows are not part of the stand-in");
    }

    public class TordeniaWorkflowScriptProvider : Fensanix.Foundation.Data.Sbo.Providers.Generics.TordeniaDataInternalKeyProvider<TordeniaWorkflowScript>
    {
        public TordeniaWorkflowScriptProvider(TordeniaDbConnection conn) : base(conn) { }
        public void UpdateSourceFromFileAndCompile(TordeniaWorkflowScript script, string sourceFilePath, TordeniaDbConnectionSql conn) =>
            throw new NotSupportedException("Workflows are not part of the stand-in");
    }

    /// <summary>Creates user-defined tables from an attributed class and registers user-defined objects.</summary>
    public class TordeniaDbVersionUpdaterProvider : SboProvider
    {
        public TordeniaDbVersionUpdaterProvider(TordeniaDbConnection conn) : base(conn) { }

        public void AddUpdateUserDefinedTable(Type type)
        {
            var table = type.GetCustomAttribute<SboTableDefinitionAttribute>();
            Execute($"CREATE TABLE IF NOT EXISTS [{table.Name}] ([Code] VARCHAR(50) PRIMARY KEY, [Name] VARCHAR(100))");
            if (Scalar("SELECT [TableName] FROM [USER_TABLE] WHERE [TableName] = @p0", table.Name) == null)
                Execute("INSERT INTO [USER_TABLE] ([TableName], [Description], [TableType]) VALUES (@p0, @p1, @p2)", table.Name, table.Description, table.TableType);
            else
                Execute("UPDATE [USER_TABLE] SET [Description] = @p1, [TableType] = @p2 WHERE [TableName] = @p0", table.Name, table.Description, table.TableType);
            var fields = new SboUserFieldMDProvider(Connection);
            foreach (var column in type.GetProperties().Select(p => p.GetCustomAttribute<SboColumnDefinitionAttribute>()).Where(c => c != null && c.IsUserField))
                fields.AddUpdateUserfield(table.Name, column);
        }

        public void AddUpdateUserDefinedObject(Type type)
        {
            var udo = type.GetCustomAttribute<SboUserDefinedObjectAttribute>();
            string fields = string.Join(",", type.GetProperties().Where(p => p.GetCustomAttribute<SboUserDefinedObjectFieldAttribute>() != null)
                .Select(p => p.GetCustomAttribute<SboColumnDefinitionAttribute>().Name));
            object[] values = { udo.TableName.TrimStart('@'), udo.TableName, udo.Name, udo.CanFind, udo.CanCreateDefaultForm, fields };
            if (Scalar("SELECT [Code] FROM [USER_OBJECT] WHERE [Code] = @p0", values[0]) == null)
                Execute("INSERT INTO [USER_OBJECT] ([Code], [TableName], [Name], [CanFind], [CanCreateDefaultForm], [Fields]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", values);
            else
                Execute("UPDATE [USER_OBJECT] SET [TableName] = @p1, [Name] = @p2, [CanFind] = @p3, [CanCreateDefaultForm] = @p4, [Fields] = @p5 WHERE [Code] = @p0", values);
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    /// <summary>Adds a user field to a table (prefix U_ added only when missing) and keeps its metadata.</summary>
    public class SboUserFieldMDProvider : SboProvider
    {
        public SboUserFieldMDProvider(TordeniaDbConnection conn) : base(conn) { }

        public void AddUpdateUserfield(string tableName, SboColumnDefinitionAttribute column)
        {
            string name = column.Name.StartsWith("U_") ? column.Name : "U_" + column.Name;
            bool exists;
            using (var rs = Query($"SELECT * FROM pragma_table_info('{tableName.Replace("'", "''")}') WHERE [name] = @p0", name))
                exists = rs.RecordCount > 0;
            if (!exists)
            {
                string type = column.FieldType == SboFieldType.Number ? "INTEGER" : column.FieldType == SboFieldType.Float ? "REAL" : "TEXT";
                string defaultValue = column.DefaultValue == null ? "" : $" DEFAULT '{column.DefaultValue.Replace("'", "''")}'";
                Execute($"ALTER TABLE [{tableName}] ADD [{name}] {type}{defaultValue}");
            }
            string validValues = column.ValidColumnValues == null ? null : string.Join("|", column.ValidColumnValues.Select(v => v.Value + "=" + v.Description));
            object[] values = { tableName, name, column.Description, column.FieldType, column.Size, column.DefaultValue, column.IsMandatory, validValues };
            if (Scalar("SELECT [FieldName] FROM [USER_FIELD] WHERE [TableName] = @p0 AND [FieldName] = @p1", tableName, name) == null)
                Execute("INSERT INTO [USER_FIELD] ([TableName], [FieldName], [Description], [FieldType], [Size], [DefaultValue], [Mandatory], [ValidValues]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", values);
            else
                Execute("UPDATE [USER_FIELD] SET [Description] = @p2, [FieldType] = @p3, [Size] = @p4, [DefaultValue] = @p5, [Mandatory] = @p6, [ValidValues] = @p7 WHERE [TableName] = @p0 AND [FieldName] = @p1", values);
        }
    }
}
