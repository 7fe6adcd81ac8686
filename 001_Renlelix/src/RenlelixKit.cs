using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renlelix
{
    /// <summary>
    /// Shared settings of the kit: the connection to the Renlelix API, the local store and which
    /// channels are configured and kept offline.
    /// </summary>
    internal class NKManager
    {
        static readonly NKManager _instance = new NKManager();

        public static NKManager SharedManager
        {
            get { return _instance; }
        }

        public NKHttpConnection remote;

        public NKPersistence database
        {
            get { return NKPersistence.SharedManager; }
        }

        public bool applicationWithChannels;
        public bool applicationWithCustomers;
        public bool applicationWithProducts;

        /// <summary>
        /// The channel slugs whose configuration is synchronized; null asks for every channel.
        /// </summary>
        public IEnumerable<string> availableDataTypes;

        public bool cacheAllDataTypes;

        /// <summary>
        /// The channel slugs whose entries are kept in the local store.
        /// </summary>
        public IEnumerable<string> cachedDataTypes;
    }

    /// <summary>
    /// The kit's entry point for an app: register model classes, point at the API and choose the
    /// channels to configure and keep offline.
    /// </summary>
    public static class RenlelixKit
    {
        public static void RegisterSubclass<T>() where T : NKObject, new()
        {
            NKObject.RegisterSubclass<T>();
        }

        public static void PreloadDatabaseWith(string databaseName)
        {
            NKPersistence.PreloadDatabaseName = databaseName;
        }

        public static void InitializeWithToken(string token)
        {
            NKManager.SharedManager.remote = new NKHttpConnection(token, null);
        }

        public static void ApplicationWithChannels(bool withChannels)
        {
            NKManager.SharedManager.applicationWithChannels = withChannels;
        }

        public static void SynchronizeConfigurationFor(params string[] slugs)
        {
            NKManager.SharedManager.availableDataTypes = slugs;
        }

        public static void ApplicationWithOfflineAccessTo(params string[] slugs)
        {
            NKManager.SharedManager.cachedDataTypes = slugs;
        }

        public static Task<bool> SynchronizeAsync()
        {
            return NKIntegration.SharedManager.SynchronizeAsync();
        }
    }
}
