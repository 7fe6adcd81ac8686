using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Renlelix
{
    /// <summary>
    /// A query on one channel, against the local store or the server. Conditions are kept as
    /// keys with an operator suffix ("naam.contains", "objectId.in", "updated_at.gte"), the form
    /// that NKDbQuery.Where and the server's query string both read. A channel kept offline is
    /// queried locally unless UseCloudDataStore is called.
    /// </summary>
    public class NKQuery<T> where T : NKObject
    {
        readonly string _className;
        Dictionary<string, object> _conditions = new Dictionary<string, object>();
        bool _useLocalDataStore;
        int _perPage;
        int _skip;
        int _limit;

        public NKQuery() : this(NKObject.GetClassName(typeof(T)))
        {
        }

        public NKQuery(string className)
        {
            _className = className;
            _useLocalDataStore = NKIntegration.SharedManager.IsAvailableForOfflineAccess(className);
        }

        public NKQuery<T> WhereEqualTo(string key, object value)
        {
            _conditions[key] = value;
            return this;
        }

        public NKQuery<T> WhereContains(string key, string value)
        {
            _conditions[key + ".contains"] = value;
            return this;
        }

        public NKQuery<T> WhereContainedIn(string key, IEnumerable<string> values)
        {
            _conditions[key + ".in"] = values.ToArray();
            return this;
        }

        public NKQuery<T> WhereGreaterThanOrEqualTo(string key, object value)
        {
            _conditions[key + ".gte"] = value;
            return this;
        }

        public NKQuery<T> UseLocalDataStore()
        {
            _useLocalDataStore = true;
            return this;
        }

        public NKQuery<T> UseCloudDataStore()
        {
            _useLocalDataStore = false;
            return this;
        }

        /// <summary>
        /// How many entries the server sends a page; every page is fetched.
        /// </summary>
        public NKQuery<T> PerPage(int perPage)
        {
            _perPage = perPage;
            return this;
        }

        public NKQuery<T> Skip(int skip)
        {
            _skip = skip;
            return this;
        }

        public NKQuery<T> Limit(int limit)
        {
            _limit = limit;
            return this;
        }

        public T First()
        {
            _limit = 1;
            // A local query completes at once, so only a server query blocks here.
            return FindAsync().GetAwaiter().GetResult().FirstOrDefault();
        }

        public async Task<T> FirstAsync()
        {
            _limit = 1;
            return (await FindAsync()).FirstOrDefault();
        }

        public async Task<IEnumerable<T>> FindAsync()
        {
            if (_useLocalDataStore)
            {
                var entries = await LocalQuery().AllAsync();
                return entries.Select(entry => (T)NKObject.InitializeWithEntry(_className, entry)).ToList();
            }

            var parameters = new Dictionary<string, object>(_conditions);
            if (_perPage > 0)
            {
                parameters["per_page"] = _perPage;
            }
            JToken json = await NKManager.SharedManager.remote.GetAsync(NKHttpEndpoints.EntriesForChannelWithSlug(_className), parameters);
            IEnumerable<T> objects = json.Children<JObject>().Select(o => (T)NKObject.InitializeWithJson(_className, o)).Skip(_skip);
            if (_limit > 0)
            {
                objects = objects.Take(_limit);
            }
            return objects.ToList();
        }

        public async Task<int> CountAsync()
        {
            if (_useLocalDataStore)
            {
                return await LocalQuery().CountAsync();
            }
            // Like the local count, the server count takes in every matching entry, whatever the
            // Skip and Limit.
            var all = new NKQuery<T>(_className) { _conditions = _conditions, _useLocalDataStore = false, _perPage = _perPage };
            return (await all.FindAsync()).Count();
        }

        NKDbQuery<NKEntry> LocalQuery()
        {
            var tableName = NKPersistence.SharedManager.GetTableNameForClassName(_className);
            return new NKDbQuery<NKEntry>(tableName).Where(_conditions).Skip(_skip).Limit(_limit);
        }
    }
}
