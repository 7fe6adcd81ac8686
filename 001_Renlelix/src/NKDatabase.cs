using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renlelix
{
    internal enum NKDbType
    {
        STRING,
        INT,
        FLOAT,
        DATETIME,
        DATE,
        BOOL
    }

    /// <summary>
    /// A table layout: column name to column.
    /// </summary>
    internal class NKDbTable : Dictionary<string, NKDbColumn>
    {
    }

    internal class NKDbColumn
    {
        public NKDbColumn(string name, string type, bool indexed = false, bool primaryKey = false)
        {
            Name = name;
            Type = type;
            Indexed = indexed;
            PrimaryKey = primaryKey;
        }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public bool Indexed { get; private set; }

        public bool PrimaryKey { get; private set; }

        /// <summary>
        /// Maps the SQL type name to the kind of value the readers take out of it, for example
        /// "CHAR(24)" and "NTEXT" to STRING and "INTEGER" to INT.
        /// </summary>
        public NKDbType NormalizedType()
        {
            string type = (Type ?? string.Empty).ToUpperInvariant();
            if (type.StartsWith("INT"))
            {
                return NKDbType.INT;
            }
            if (type == "FLOAT" || type == "REAL" || type == "DOUBLE")
            {
                return NKDbType.FLOAT;
            }
            if (type == "DATETIME")
            {
                return NKDbType.DATETIME;
            }
            if (type == "DATE")
            {
                return NKDbType.DATE;
            }
            if (type == "BOOLEAN" || type == "BOOL")
            {
                return NKDbType.BOOL;
            }
            return NKDbType.STRING;
        }
    }

    /// <summary>
    /// Commands given a transaction run on its own connection, inside one BEGIN ... COMMIT. The
    /// connection is opened, and the database's write gate taken, on the first command, so a
    /// transaction that is never used holds nothing; the commit or the rollback gives the gate
    /// back.
    /// </summary>
    internal class NKDbTransaction
    {
        readonly NKDatabase _database;
        SQLiteConnection _connection;

        internal NKDbTransaction(NKDatabase database)
        {
            _database = database;
        }

        internal SQLiteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _database.WriteGate.Wait();
                    _connection = _database.OpenConnection();
                    NKDatabase.Execute(_connection, "BEGIN", new object[0]);
                }
                return _connection;
            }
        }

        public void Commit()
        {
            End("COMMIT");
        }

        /// <summary>
        /// Drops every write made in the transaction.
        /// </summary>
        public void Rollback()
        {
            End("ROLLBACK");
        }

        void End(string statement)
        {
            lock (this)
            {
                if (_connection != null)
                {
                    NKDatabase.Execute(_connection, statement, new object[0]);
                    _connection.Dispose();
                    _connection = null;
                    _database.WriteGate.Release();
                }
            }
        }

        public Task CommitAsync()
        {
            Commit();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The local SQLite store. It lives in the app's data folder; on the first start a preload
    /// database shipped beside the program (NKPersistence.PreloadDatabaseName) is copied there.
    /// Values bind to the positional "?" in order, and an array argument fills one "?" per element.
    /// Reads share one connection; writes pass one at a time through the write gate, which a
    /// transaction holds from its first command to its commit, so no write waits on SQLite's own
    /// lock while holding the shared connection.
    /// </summary>
    internal class NKDatabase
    {
        const string DatabaseName = "renlelix.sqlite";

        readonly string _path;
        readonly SQLiteConnection _connection;

        internal readonly SemaphoreSlim WriteGate = new SemaphoreSlim(1, 1);

        public NKDatabase()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, DatabaseName);

            if (!File.Exists(_path) && !string.IsNullOrEmpty(NKPersistence.PreloadDatabaseName))
            {
                string preload = Path.Combine(AppContext.BaseDirectory, NKPersistence.PreloadDatabaseName);
                if (File.Exists(preload))
                {
                    File.Copy(preload, _path);
                }
            }

            _connection = OpenConnection();
            Execute(_connection, "PRAGMA journal_mode=WAL", new object[0]);
        }

        internal SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection("Data Source=" + _path + ";Default Timeout=30");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates the table with its primary key and indexes, or adds the columns that an
        /// existing table lacks.
        /// </summary>
        public void ConfigureTable(string name, NKDbTable schema)
        {
            var columns = schema.Values.Select(c => string.Format("[{0}] {1}", c.Name, c.Type)).ToList();
            var primaryKeys = schema.Values.Where(c => c.PrimaryKey).Select(c => "[" + c.Name + "]").ToArray();
            if (primaryKeys.Length > 0)
            {
                columns.Add(string.Format("PRIMARY KEY ({0})", string.Join(", ", primaryKeys)));
            }
            ExecuteNonQuery(string.Format("CREATE TABLE IF NOT EXISTS [{0}] ({1})", name, string.Join(", ", columns)));

            var existing = GetMapping(name);
            foreach (var column in schema.Values)
            {
                if (!existing.ContainsKey(column.Name))
                {
                    ExecuteNonQuery(string.Format("ALTER TABLE [{0}] ADD COLUMN [{1}] {2}", name, column.Name, column.Type));
                }
                if (column.Indexed && !column.PrimaryKey)
                {
                    ExecuteNonQuery(string.Format("CREATE INDEX IF NOT EXISTS [{0}_{1}] ON [{0}] ([{1}])", name, column.Name));
                }
            }
        }

        /// <summary>
        /// The live layout of a table, read from the database.
        /// </summary>
        public NKDbTable GetMapping(string table)
        {
            var mapping = new NKDbTable();
            var rows = ExecuteQuery(string.Format("PRAGMA table_info([{0}])", table),
                r => new NKDbColumn(r.GetString(1), r.IsDBNull(2) ? string.Empty : r.GetString(2), false, r.GetInt32(5) > 0));
            foreach (var column in rows)
            {
                mapping[column.Name] = column;
            }
            return mapping;
        }

        public IEnumerable<T> ExecuteQuery<T>(string query, Func<DbDataReader, T> reader, params object[] args)
        {
            lock (_connection)
            {
                using (var command = CreateCommand(_connection, query, args))
                using (var r = command.ExecuteReader())
                {
                    var results = new List<T>();
                    while (r.Read())
                    {
                        results.Add(reader(r));
                    }
                    return results;
                }
            }
        }

        public Task<IEnumerable<T>> ExecuteQueryAsync<T>(string query, Func<DbDataReader, T> reader, params object[] args)
        {
            return Task.FromResult(ExecuteQuery(query, reader, args));
        }

        public Task<T> ExecuteScalarAsync<T>(string query, params object[] args)
        {
            lock (_connection)
            {
                using (var command = CreateCommand(_connection, query, args))
                {
                    return Task.FromResult((T)Convert.ChangeType(command.ExecuteScalar(), typeof(T)));
                }
            }
        }

        public int ExecuteNonQuery(string query, params object[] args)
        {
            WriteGate.Wait();
            try
            {
                lock (_connection)
                {
                    return Execute(_connection, query, args);
                }
            }
            finally
            {
                WriteGate.Release();
            }
        }

        public Task<int> ExecuteNonQueryAsync(string query, params object[] args)
        {
            return Task.FromResult(ExecuteNonQuery(query, args));
        }

        public int ExecuteNonQueryWithTransaction(string query, NKDbTransaction transaction, params object[] args)
        {
            lock (transaction)
            {
                return Execute(transaction.Connection, query, args);
            }
        }

        public Task<int> ExecuteNonQueryWithTransactionAsync(string query, NKDbTransaction transaction, params object[] args)
        {
            return Task.FromResult(ExecuteNonQueryWithTransaction(query, transaction, args));
        }

        public NKDbTransaction GetTransaction()
        {
            return new NKDbTransaction(this);
        }

        internal static int Execute(SQLiteConnection connection, string query, object[] args)
        {
            using (var command = CreateCommand(connection, query, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        static SQLiteCommand CreateCommand(SQLiteConnection connection, string query, object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = query;
            foreach (var arg in args ?? new object[0])
            {
                if (arg is IEnumerable && !(arg is string))
                {
                    foreach (var element in (IEnumerable)arg)
                    {
                        command.Parameters.Add(new SQLiteParameter { Value = element ?? DBNull.Value });
                    }
                }
                else
                {
                    command.Parameters.Add(new SQLiteParameter { Value = arg ?? DBNull.Value });
                }
            }
            return command;
        }
    }
}
