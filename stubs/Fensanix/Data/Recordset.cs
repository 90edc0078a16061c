// Stand-in of the maker's framework: recordsets (rows read fully into memory) and the query helper.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Diagnostics;

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public interface ISboRecordset : IDisposable
    {
        bool EoF { get; }
        int RecordCount { get; }
        int FieldCount { get; }
        object this[string fieldName] { get; }
        object this[int fieldIndex] { get; }
        string GetFieldName(int fieldIndex);
        T GetTypedValue<T>(string fieldName);
        void MoveNext();
        void MoveFirst();
    }

    /// <summary>
    /// A query result held in memory. As in the ERP's own recordset, reading after the last row still gives the
    /// last row's values; reading a field of a recordset without rows fails.
    /// </summary>
    public class SboRecordsetWrapper : ISboRecordset
    {
        private List<string> m_fields = new List<string>();
        private List<object[]> m_rows = new List<object[]>();
        private int m_position;

        internal void Load(DbDataReader reader)
        {
            m_fields = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    object value;
                    // The driver gives REAL columns as float: read them again as the double SQLite keeps.
                    try { value = reader.GetValue(i); if (value is float) value = reader.GetDouble(i); }
                    catch (FormatException) { value = reader.GetString(i); }
                    catch (InvalidCastException) { value = reader.GetString(i); }
                    row[i] = value is DBNull ? null : value;
                }
                m_rows.Add(row);
            }
        }

        /// <summary>Rows made in memory (by a provider that computes its result).</summary>
        internal void Load(IEnumerable<string> fields, IEnumerable<object[]> rows)
        {
            m_fields = fields.ToList();
            m_rows = rows.ToList();
        }

        public bool EoF => m_position >= m_rows.Count;
        public int RecordCount => m_rows.Count;
        public int FieldCount => m_fields.Count;
        public string GetFieldName(int fieldIndex) => m_fields[fieldIndex];
        public void MoveNext() => m_position++;
        public void MoveFirst() => m_position = 0;

        public object this[int fieldIndex] =>
            m_rows.Count == 0 ? throw new InvalidOperationException("The recordset has no rows.") : m_rows[Math.Min(m_position, m_rows.Count - 1)][fieldIndex];

        public object this[string fieldName]
        {
            get
            {
                int index = m_fields.FindIndex(f => string.Equals(f, fieldName, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    throw new ArgumentException($"Field {fieldName} is not in the recordset");
                return this[index];
            }
        }

        public T GetTypedValue<T>(string fieldName) => ConvertValue<T>(this[fieldName]);

        /// <summary>Converts SQLite's long, double and text values to the type asked for.</summary>
        public static T ConvertValue<T>(object value) => (T)ConvertValue(value, typeof(T));

        public static object ConvertValue(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            bool nullable = !type.IsValueType || target != type;
            if (value == null || value is DBNull || (value is string s0 && s0.Length == 0 && target != typeof(string)))
                return nullable ? null : Activator.CreateInstance(type);
            if (target.IsInstanceOfType(value))
                return value;
            if (target == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target == typeof(DateTime))
                return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (target == typeof(bool))
            {
                if (value is string b)
                    return b == "Y" || b == "1" || string.Equals(b, "true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            if (target.IsEnum)
                return value is string e ? Enum.Parse(target, e) : Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        public virtual void Dispose()
        {
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Utilities
{
    public static class SboRecordsetHelper
    {
        public static ISboRecordset RunQuery(ILog log, string query, TordeniaDbConnection conn, params DbParameter[] parameters)
        {
            return RunQuery<SboRecordsetWrapper>(log, query, conn, parameters);
        }

        public static T RunQuery<T>(ILog log, string query, TordeniaDbConnection conn, params DbParameter[] parameters) where T : SboRecordsetWrapper, new()
        {
            log?.DebugFormat("Query: {0}", query);
            using (DbCommand command = conn.CreateCommand(query))
            {
                if (parameters != null)
                    command.Parameters.AddRange(parameters);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    var result = new T();
                    result.Load(reader);
                    return result;
                }
            }
        }

        public static int RunQueryNoReturn(ILog log, string query, TordeniaDbConnection conn, params DbParameter[] parameters)
        {
            log?.DebugFormat("Query: {0}", query);
            using (DbCommand command = conn.CreateCommand(query))
            {
                if (parameters != null)
                    command.Parameters.AddRange(parameters);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a script split into batches on lines that hold only GO, as SQL Server scripts are. A batch that
        /// creates a table or adds a column that is already there is passed over, so an install script can run again.
        /// </summary>
        public static void RunSqlScript(ILog log, string script, TordeniaDbConnection conn)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0)
                    continue;
                try
                {
                    RunQueryNoReturn(log, batch, conn);
                }
                catch (Mono.Data.Sqlite.SqliteException ex) when (ex.Message.Contains("already exists") || ex.Message.Contains("duplicate column name"))
                {
                    log?.InfoFormat("Already installed: {0}", ex.Message);
                }
            }
        }
    }
}
