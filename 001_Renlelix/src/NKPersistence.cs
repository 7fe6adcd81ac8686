/*
 * Maps content channels to database tables and exposes that mapping, plus query execution, through
 * one lazily built shared instance. The SharedManager getter creates the instance and runs setup
 * once: the fixed metadata tables are configured first, then each channel from
 * NKChannel.GetAllChannels is registered under its slug in three concurrent maps and its table is
 * configured. Lookups by class name use the slug as the key, and the Execute methods hand queries
 * straight to the underlying NKDatabase. RefreshConfiguration repeats the channel pass later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Renlelix
{
    internal class NKPersistence
    {
        public static NKPersistence SharedManager
        {
            get
            {
                // A non-null instance that is not yet Ready still takes the lock, so callers
                // arriving mid-setup block until setup finishes. The setup thread itself re-enters
                // because C# locks are reentrant, finds _instance already set and returns it.
                if (_instance == null || !_instance._ready)
                {
                    lock (_singleton)
                    {
                        if (_instance == null)
                        {
                            _instance = new NKPersistence();
                            // SetupDatabase runs inside the lock before the getter returns.
                            // _instance is assigned first, because setup itself reads the tables
                            // through this getter on the same thread; any other thread finds the
                            // instance not Ready yet and waits for the lock until setup is done.
                            _instance.SetupDatabase();
                        }
                    }
                }
                return _instance;
            }
        }

        public LRUCache Cache
        {
            get { return _memoryCache; }
        }

        public static string PreloadDatabaseName { get; set; }

        public bool Ready
        {
            get { return _ready; }
        }

        /// <summary>
        /// Re-reads the channels and adds or overwrites their entries. Entries for channels no
        /// longer returned stay in the maps, since nothing here removes them. Does nothing before
        /// setup has created the database.
        /// </summary>
        public void RefreshConfiguration()
        {
            if (_database == null)
            {
                return;
            }

            SetupDynamicDataModel();
        }

        public IEnumerable<string> GetAllDataTypes()
        {
            return _channelCache.Keys;
        }

        /// <summary>
        /// Class names are channel slugs. The indexer throws KeyNotFoundException for an unknown
        /// name, so check IsValidClassName first when the name comes from outside.
        /// </summary>
        public NKChannel GetChannelForClassName(string className)
        {
            return _channelCache[className];
        }

        public string GetTableNameForClassName(string className)
        {
            return _tableNameCache[className];
        }

        public string GetClassNameForTableName(string tableName)
        {
            return _inverseTableNameCache[tableName];
        }

        public NKDbTable GetTableSchemaForTableName(string tableName)
        {
            return _database.GetMapping(tableName);
        }

        /// <summary>
        /// Two lookups: the slug goes to a table name through the cache, then the table name goes
        /// to its schema mapping.
        /// </summary>
        public NKDbTable GetTableSchemaForClassName(string className)
        {
            return _database.GetMapping(GetTableNameForClassName(className));
        }

        public bool IsValidClassName(string className)
        {
            return _channelCache.ContainsKey(className);
        }

        public IEnumerable<T> ExecuteQuery<T>(string query, Func<DbDataReader, T> fromReader, params object[] args) where T : NkDbObject
        {
            return _database.ExecuteQuery<T>(query, fromReader, args);
        }

        public async Task<IEnumerable<T>> ExecuteQueryAsync<T>(string query, Func<DbDataReader, T> fromReader, params object[] args) where T : NkDbObject
        {
            return await _database.ExecuteQueryAsync<T>(query, fromReader, args);
        }

        public async Task<T> ExecuteScalarAsync<T>(string query, params object[] args)
        {
            return await _database.ExecuteScalarAsync<T>(query, args);
        }

        public int ExecuteNonQuery(string query, params object[] args)
        {
            return _database.ExecuteNonQuery(query, args);
        }

        public async Task<int> ExecuteNonQueryAsync(string query, params object[] args)
        {
            return await _database.ExecuteNonQueryAsync(query, args);
        }

        /// <summary>
        /// The transaction is passed through unchanged to the database.
        /// </summary>
        public int ExecuteNonQueryWithTransaction(string query, NKDbTransaction transaction, params object[] args)
        {
            return _database.ExecuteNonQueryWithTransaction(query, transaction, args);
        }

        public async Task<int> ExecuteNonQueryWithTransactionAsync(string query, NKDbTransaction transaction, params object[] args)
        {
            return await _database.ExecuteNonQueryWithTransactionAsync(query, transaction, args);
        }

        public NKDbTransaction GetTransaction()
        {
            return _database.GetTransaction();
        }

        #region Private API

        /// <summary>
        /// Private, so SharedManager is the only way to get an instance.
        /// </summary>
        private NKPersistence()
        {
        }

        private static volatile NKPersistence _instance;
        private NKDatabase _database;
        private volatile bool _ready;
        // Concurrent maps, as a configuration refresh rewrites them while other threads look up
        // channels.
        private ConcurrentDictionary<string, NKChannel> _channelCache = new ConcurrentDictionary<string, NKChannel>();
        private ConcurrentDictionary<string, string> _tableNameCache = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, string> _inverseTableNameCache = new ConcurrentDictionary<string, string>();
        private LRUCache _memoryCache = new LRUCache(1024);

        internal void SetupDatabase()
        {
            _database = new NKDatabase();
            // The four static tables are configured before the dynamic pass calls
            // NKChannel.GetAllChannels.
            SetupStaticDataModel();
            SetupDynamicDataModel();
            // _ready is set last and is volatile, so a thread that reads it as true also sees the
            // database and maps filled by the two setup steps.
            _ready = true;
        }

        void SetupStaticDataModel()
        {
            if (_database == null)
            {
                return;
            }
            lock (mutex)
            {
                _database.ConfigureTable(NKChannel.tableName, NKChannel.schema);
                _database.ConfigureTable(NKField.tableName, NKField.schema);
                _database.ConfigureTable(NKFieldOption.tableName, NKFieldOption.schema);
                _database.ConfigureTable(NKReference.tableName, NKReference.schema);
            }
        }

        void SetupDynamicDataModel()
        {
            if (_database == null)
            {
                return;
            }
                        
            var channels = NKChannel.GetAllChannels();
            foreach (var channel in channels)
            {
                var tableName = channel.GetChannelTableName();
                var tableSchema = channel.GetChannelTableSchema();

                // For example, a channel with slug "news" and table name "ch_news" yields
                // news→channel, news→ch_news and ch_news→news. If two slugs share a table name,
                // the inverse map keeps the one processed last.
                _channelCache[channel.slug] = channel;
                _tableNameCache[channel.slug] = tableName;
                _inverseTableNameCache[tableName] = channel.slug;
                _database.ConfigureTable(tableName, tableSchema);
            }
        }

        private static Object _singleton = new Object();
        /// <summary>
        /// Guards only the static table setup. The singleton getter uses _singleton instead, and
        /// the dynamic pass takes no lock.
        /// </summary>
        private static readonly Object mutex = new Object();
        #endregion
    }
}
