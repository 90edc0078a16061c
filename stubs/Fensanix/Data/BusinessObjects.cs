// Stand-in of the maker's framework: business objects and the one generic persistence that maps any attributed
// class onto its table (key DocEntry, InternalKey or Code), with the lines of a document in their own table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public abstract class SboBusinessObject : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    /// <summary>A business object keyed by an internal key that the database assigns.</summary>
    public abstract class TordeniaDataInternalKey : SboBusinessObject
    {
        [SboColumnDefinition("InternalKey")]
        public int InternalKey { get; set; }
    }

    /// <summary>How a class lies on its table: name, columns, key and (for documents) its lines.</summary>
    public class SboTableMap
    {
        private static readonly Dictionary<Type, SboTableMap> s_maps = new Dictionary<Type, SboTableMap>();

        public string Table { get; private set; }
        public List<KeyValuePair<string, PropertyInfo>> Columns { get; } = new List<KeyValuePair<string, PropertyInfo>>();
        public string KeyColumn { get; private set; }
        public PropertyInfo Key { get; private set; }
        /// <summary>The collection of line objects of a document, or null.</summary>
        public PropertyInfo Lines { get; private set; }
        public Type LineType { get; private set; }

        public static SboTableMap For(Type type)
        {
            lock (s_maps)
            {
                SboTableMap map;
                if (!s_maps.TryGetValue(type, out map))
                    s_maps[type] = map = Build(type);
                return map;
            }
        }

        private static SboTableMap Build(Type type)
        {
            var table = type.GetCustomAttribute<SboTableDefinitionAttribute>(true);
            if (table == null)
                throw new InvalidOperationException($"{type.FullName} has no table definition");
            var map = new SboTableMap { Table = table.Name };
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var column = p.GetCustomAttribute<SboColumnDefinitionAttribute>(true);
                if (column != null && p.CanWrite)
                {
                    map.Columns.Add(new KeyValuePair<string, PropertyInfo>(column.Name, p));
                    if (column.IsPrimaryKey || (map.Key == null && (column.Name == "DocEntry" || column.Name == "InternalKey" || column.Name == "Code")))
                    {
                        map.Key = p;
                        map.KeyColumn = column.Name;
                    }
                }
                else if (p.Name == "Lines" && p.PropertyType.IsGenericType)
                {
                    Type line = p.PropertyType.GetGenericArguments()[0];
                    if (line.GetCustomAttribute<SboTableDefinitionAttribute>(true) != null)
                    {
                        map.Lines = p;
                        map.LineType = line;
                    }
                }
            }
            return map;
        }

        public bool HasAssignedKey => Key != null && Key.PropertyType == typeof(int);

        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is bool b) return b ? "Y" : "N";
            if (value is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is Enum) return value.ToString();
            return value;
        }

        public void Fill(object bo, ISboRecordset rs)
        {
            var names = new HashSet<string>(Enumerable.Range(0, rs.FieldCount).Select(rs.GetFieldName), StringComparer.OrdinalIgnoreCase);
            foreach (var c in Columns)
                if (names.Contains(c.Key))
                    c.Value.SetValue(bo, SboRecordsetWrapper.ConvertValue(rs[c.Key], c.Value.PropertyType));
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    public class SboProvider
    {
        public SboProvider() { }
        public SboProvider(TordeniaDbConnection conn) { Connection = conn; }
        public TordeniaDbConnection Connection { get; set; }

        protected DbParameter Parameter(DbCommand command, string name, object value) =>
            Connection.CreateParameter(command, name, SboTableMap.ToDb(value));

        protected int Execute(string sql, params object[] values)
        {
            using (DbCommand command = Connection.CreateCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                    Parameter(command, "@p" + i, values[i]);
                return command.ExecuteNonQuery();
            }
        }

        protected object Scalar(string sql, params object[] values)
        {
            using (DbCommand command = Connection.CreateCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                    Parameter(command, "@p" + i, values[i]);
                object result = command.ExecuteScalar();
                return result is DBNull ? null : result;
            }
        }

        protected ISboRecordset Query(string sql, params object[] values)
        {
            using (DbCommand command = Connection.CreateCommand("SELECT 1"))
            {
                var parameters = values.Select((v, i) => Parameter(command, "@p" + i, v)).ToArray();
                command.Parameters.Clear();
                return Utilities.SboRecordsetHelper.RunQuery(null, sql, Connection, parameters);
            }
        }

        /// <summary>The query's rows in a typed view object.</summary>
        protected T Query<T>(string sql, params object[] values) where T : SboRecordsetWrapper, new()
        {
            using (DbCommand command = Connection.CreateCommand("SELECT 1"))
            {
                var parameters = values.Select((v, i) => Parameter(command, "@p" + i, v)).ToArray();
                command.Parameters.Clear();
                return Utilities.SboRecordsetHelper.RunQuery<T>(null, sql, Connection, parameters);
            }
        }

        /// <summary>The objects of type T whose rows the query (selecting every column of T's table) returns.</summary>
        protected List<T> QueryBOs<T>(string sql, params object[] values) where T : new()
        {
            var map = SboTableMap.For(typeof(T));
            var result = new List<T>();
            using (ISboRecordset rs = Query(sql, values))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    var bo = new T();
                    map.Fill(bo, rs);
                    result.Add(bo);
                }
            }
            return result;
        }
    }

    /// <summary>Generic persistence of one attributed business-object class, with its lines for a document.</summary>
    public class SboProvider<T> : SboProvider where T : class, new()
    {
        public SboProvider() { }
        public SboProvider(TordeniaDbConnection conn) : base(conn) { }

        protected SboTableMap Map => SboTableMap.For(typeof(T));

        public virtual T GetNewBO() => new T();

        public virtual T GetBO(object key)
        {
            var bo = QueryBOs<T>($"SELECT * FROM [{Map.Table}] WHERE [{Map.KeyColumn}] = @p0", key).FirstOrDefault();
            if (bo != null && Map.Lines != null)
            {
                var lines = (IList)Map.Lines.GetValue(bo);
                var lineMap = SboTableMap.For(Map.LineType);
                foreach (object line in QueryLines(lineMap, key))
                    lines.Add(line);
            }
            return bo;
        }

        private IEnumerable<object> QueryLines(SboTableMap lineMap, object key)
        {
            using (ISboRecordset rs = Query($"SELECT * FROM [{lineMap.Table}] WHERE [{Map.KeyColumn}] = @p0 ORDER BY [LineNum]", key))
            {
                for (; !rs.EoF; rs.MoveNext())
                {
                    object line = Activator.CreateInstance(Map.LineType);
                    lineMap.Fill(line, rs);
                    yield return line;
                }
            }
        }

        /// <summary>Adds the object (and its lines); an int key is assigned by the database and returned.</summary>
        public virtual int AddBO(T bo)
        {
            var map = Map;
            var columns = map.Columns.Where(c => !(map.HasAssignedKey && c.Value == map.Key)).ToList();
            Execute($"INSERT INTO [{map.Table}] ({string.Join(", ", columns.Select(c => "[" + c.Key + "]"))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})",
                columns.Select(c => c.Value.GetValue(bo)).ToArray());
            int key = Convert.ToInt32(Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
            if (map.HasAssignedKey)
                map.Key.SetValue(bo, key);
            SaveLines(bo);
            return key;
        }

        public virtual void UpdateBO(T bo, bool checkConcurrency = false, bool fromService = false)
        {
            var map = Map;
            var columns = map.Columns.Where(c => c.Value != map.Key).ToList();
            var values = columns.Select(c => c.Value.GetValue(bo)).Concat(new[] { map.Key.GetValue(bo) }).ToArray();
            Execute($"UPDATE [{map.Table}] SET {string.Join(", ", columns.Select((c, i) => $"[{c.Key}] = @p{i}"))} WHERE [{map.KeyColumn}] = @p{columns.Count}", values);
            SaveLines(bo);
        }

        public virtual void DeleteBO(T bo)
        {
            var map = Map;
            if (map.Lines != null)
                Execute($"DELETE FROM [{SboTableMap.For(map.LineType).Table}] WHERE [{map.KeyColumn}] = @p0", map.Key.GetValue(bo));
            Execute($"DELETE FROM [{map.Table}] WHERE [{map.KeyColumn}] = @p0", map.Key.GetValue(bo));
        }

        /// <summary>A new line, added to the document's lines with the next line number.</summary>
        public virtual object GetNewAddedLineObject(T bo)
        {
            var lines = (IList)Map.Lines.GetValue(bo);
            object line = Activator.CreateInstance(Map.LineType);
            var lineMap = SboTableMap.For(Map.LineType);
            lineMap.Columns.FirstOrDefault(c => c.Key == "LineNum").Value?.SetValue(line, lines.Count);
            lines.Add(line);
            return line;
        }

        private void SaveLines(T bo)
        {
            var map = Map;
            if (map.Lines == null)
                return;
            var lineMap = SboTableMap.For(map.LineType);
            object key = map.Key.GetValue(bo);
            Execute($"DELETE FROM [{lineMap.Table}] WHERE [{map.KeyColumn}] = @p0", key);
            foreach (object line in (IEnumerable)map.Lines.GetValue(bo))
            {
                lineMap.Columns.FirstOrDefault(c => c.Key == map.KeyColumn).Value?.SetValue(line, key);
                Execute($"INSERT INTO [{lineMap.Table}] ({string.Join(", ", lineMap.Columns.Select(c => "[" + c.Key + "]"))}) VALUES ({string.Join(", ", lineMap.Columns.Select((c, i) => "@p" + i))})",
                    lineMap.Columns.Select(c => c.Value.GetValue(line)).ToArray());
            }
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers.Generics
{
    public class TordeniaDataInternalKeyProvider<T> : SboProvider<T> where T : TordeniaDataInternalKey, new()
    {
        public TordeniaDataInternalKeyProvider() { }
        public TordeniaDataInternalKeyProvider(TordeniaDbConnection conn) : base(conn) { }
    }
}
