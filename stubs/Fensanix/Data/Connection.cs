// Stand-in of the maker's framework: the company database connections, kept as SQLite files on this machine.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Transactions;
using Fensanix.Foundation.Data;
using Mono.Data.Sqlite;

namespace Fensanix.Foundation.Data
{
    /// <summary>The SQL dialect helper handed to query builders; the stand-in speaks the subset SQLite accepts.</summary>
    public class DbTool
    {
    }
}

namespace Fensanix.Foundation.Data.Sbo
{
    /// <summary>
    /// A connection to one company database. The company named by CompanyDB in the connection string is kept in
    /// the SQLite file CompanyDB.sqlite in the folder FENSANIX_DATA_DIR (default: the current folder); a new file
    /// is created from the host schema. Server, users, passwords and licence server are not used.
    /// </summary>
    public abstract class TordeniaDbConnection : IDisposable
    {
        private SqliteConnection m_own;

        protected TordeniaDbConnection() { }

        protected TordeniaDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
            var parts = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            string company;
            CompanyDB = parts.TryGetValue("CompanyDB", out company) ? company : "COMPANY";
            string culture;
            DbCultureInfo = parts.TryGetValue("DBCultureInfo", out culture) ? new CultureInfo(culture) : CultureInfo.InvariantCulture;
        }

        public string ConnectionString { get; }
        public string CompanyDB { get; }
        public CultureInfo DbCultureInfo { get; protected set; } = CultureInfo.InvariantCulture;
        public DbTool DbTool { get; } = new DbTool();
        public bool IsOpen => m_own != null;

        public string DataFile => Path.Combine(Environment.GetEnvironmentVariable("FENSANIX_DATA_DIR") ?? ".", CompanyDB + ".sqlite");

        public static TransactionScope GetNewTransactionScope()
        {
            return new TransactionScope(TransactionScopeOption.Required,
                new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromMinutes(10) });
        }

        public virtual void Open()
        {
            if (m_own == null)
                m_own = OpenPhysical(DataFile);
        }

        /// <summary>Work done while a transaction is current goes to that transaction's shared SQLite connection.</summary>
        public void EnlistTransaction(Transaction transaction)
        {
            if (transaction != null)
                Enlistment.For(DataFile, transaction);
        }

        internal SqliteConnection Physical(out SqliteTransaction transaction)
        {
            Transaction current = Transaction.Current;
            if (current != null && current.TransactionInformation.Status == TransactionStatus.Active)
            {
                Enlistment e = Enlistment.For(DataFile, current);
                transaction = e.SqlTransaction;
                return e.Connection;
            }
            transaction = null;
            Open();
            return m_own;
        }

        /// <summary>A command on this connection; the T-SQL table hint WITH(NOLOCK) is removed first.</summary>
        public DbCommand CreateCommand(string commandText)
        {
            SqliteTransaction transaction;
            SqliteConnection connection = Physical(out transaction);
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = StripHints(commandText);
            return command;
        }

        public DbParameter CreateParameter(DbCommand command, string name, object value)
        {
            var p = command.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
            return p;
        }

        public static string StripHints(string sql) => Regex.Replace(sql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", " ", RegexOptions.IgnoreCase);

        public delegate T TransactionMethod<T>(TordeniaDbConnection conn, object[] parameters);

        /// <summary>Runs the method in its own committed transaction, tried again on failure; rethrows after the last try.</summary>
        public T InvokeMethodInTransactionWithRetries<T>(TransactionMethod<T> method, params object[] parameters)
        {
            const int tries = 3;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                    {
                        T result = method(this, parameters);
                        scope.Complete();
                        return result;
                    }
                }
                catch (Exception) when (attempt < tries)
                {
                }
            }
        }

        public virtual void Close() => Dispose();

        public virtual void Dispose()
        {
            m_own?.Dispose();
            m_own = null;
        }

        internal static SqliteConnection OpenPhysical(string file)
        {
            bool isNew = !File.Exists(file);
            var connection = new SqliteConnection($"Data Source={file};Version=3;Enlist=N;Pooling=False;Default Timeout=30");
            connection.Open();
            using (var pragma = connection.CreateCommand())
            {
                pragma.CommandText = "PRAGMA busy_timeout=30000;";
                pragma.ExecuteNonQuery();
            }
            if (isNew)
            {
                using (var stream = typeof(TordeniaDbConnection).Assembly.GetManifestResourceStream("Fensanix.Schema.company.sql"))
                using (var reader = new StreamReader(stream))
                using (var create = connection.CreateCommand())
                {
                    create.CommandText = reader.ReadToEnd();
                    create.ExecuteNonQuery();
                }
            }
            return connection;
        }

        /// <summary>One SQLite connection and transaction per company file and System.Transactions transaction.</summary>
        private class Enlistment : IEnlistmentNotification
        {
            private static readonly Dictionary<string, Enlistment> s_open = new Dictionary<string, Enlistment>();
            private readonly string m_key;
            public SqliteConnection Connection { get; }
            public SqliteTransaction SqlTransaction { get; }

            private Enlistment(string key, string file)
            {
                m_key = key;
                Connection = OpenPhysical(file);
                SqlTransaction = Connection.BeginTransaction();
            }

            public static Enlistment For(string file, Transaction transaction)
            {
                string key = Path.GetFullPath(file) + "|" + transaction.TransactionInformation.LocalIdentifier;
                lock (s_open)
                {
                    Enlistment e;
                    if (!s_open.TryGetValue(key, out e))
                    {
                        e = new Enlistment(key, file);
                        s_open.Add(key, e);
                        transaction.EnlistVolatile(e, EnlistmentOptions.None);
                    }
                    return e;
                }
            }

            private bool m_ended;

            private void End(bool commit)
            {
                if (m_ended) return;
                m_ended = true;
                lock (s_open)
                    s_open.Remove(m_key);
                try
                {
                    if (commit) SqlTransaction.Commit(); else SqlTransaction.Rollback();
                }
                finally
                {
                    Connection.Dispose();
                }
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                try
                {
                    End(true);
                    preparingEnlistment.Prepared();
                }
                catch (Exception ex)
                {
                    preparingEnlistment.ForceRollback(ex);
                }
            }

            public void Commit(System.Transactions.Enlistment enlistment) { End(true); enlistment.Done(); }
            public void Rollback(System.Transactions.Enlistment enlistment) { End(false); enlistment.Done(); }
            public void InDoubt(System.Transactions.Enlistment enlistment) { End(false); enlistment.Done(); }
        }
    }

    /// <summary>The business-object connection to the company database.</summary>
    public class SboConnection : TordeniaDbConnection
    {
        public SboConnection(string connectionString) : base(connectionString) { }
    }

    /// <summary>The direct SQL connection to the company database.</summary>
    public class TordeniaDbConnectionSql : TordeniaDbConnection
    {
        public TordeniaDbConnectionSql(string connectionString, bool direct) : base(connectionString) { }
    }
}
