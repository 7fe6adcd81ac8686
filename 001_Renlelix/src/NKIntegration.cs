/*
 * Pulls configuration and channel data from the remote service into the local store.
 * SynchronizeAsync runs the configuration pass first, refreshes the persistence configuration when
 * it changed, and then pulls every channel to sync in parallel. The configuration pass downloads
 * channels and customer and product custom fields at the same time, merges them into one channel
 * array, and reconciles that array against the stored channels, fields and options, destroying
 * leftovers. Each channel pull runs in its own transaction: it fetches entries updated since the
 * channel's last_sync mark, applies server-side deletions, commits, and then advances the mark.
 * Settings and the store are reached through the NKManager and NKPersistence shared instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renlelix
{
	class NKIntegration
	{
		#region Static Variables

		/// <summary>
		/// Marked volatile so that a thread reading it outside the lock cannot see a reference to
		/// an instance whose construction has not finished.
		/// </summary>
		static volatile NKIntegration _instance;

		static object _singleton = new object();

		#endregion


		#region Constructors

		/// <summary>
		/// Left private, so the only way to get an instance is SharedManager.
		/// </summary>
		NKIntegration()
		{

		}

		#endregion


		#region Public Properties

		public static NKIntegration SharedManager
		{
			get {

				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two threads that both passed the outer test from each
				// building an instance.
				if (_instance == null) {
					lock (_singleton) {
						if (_instance == null) {
							_instance = new NKIntegration();
						}
					}
				}

				return _instance;
			}
		}

		#endregion

		#region Synchronization APIs

		/// <summary>
		/// This method will synchronize all data (customizations and everything else).
		/// </summary>
		/// <returns>True if there are changes (configuration or data)</returns>
		public async Task<bool> SynchronizeAsync()
		{
			// Timing is used only for the log line below.
			DateTime start = DateTime.Now;

			// Configuration is synchronized and refreshed before data because each channel pull
			// looks its channel up by slug.
			bool cfgChanged = await SynchronizeConfigAsync();

			if (cfgChanged) {
				NKPersistence.SharedManager.RefreshConfiguration();
			}

			bool dataChanged = await SynchronizeDataAsync();

			bool changes = cfgChanged || dataChanged;

			DateTime end = DateTime.Now;
			TimeSpan span = end - start;
			NKLogger.Info("SynchronizeAsync() finished in {0}ms. Changes? {1}", span.TotalMilliseconds, changes);

			return changes;
		}

		/// <summary>
		/// This method will retrieve configuration
		/// </summary>
		/// <returns>True if there are changes in the configuration</returns>
		public async Task<bool> SynchronizeConfigAsync()
		{
			bool changed = false;

			JToken channels = null;
			JToken customers = null;
			JToken products = null;

			Task<JToken> channelsTask = null;
			Task<JToken> customersTask = null;
			Task<JToken> productsTask = null;

			//Configuration downloads can be done in parallel
			if (NKManager.SharedManager.applicationWithChannels) {
				string url = NKHttpEndpoints.Channels();
				if (NKManager.SharedManager.availableDataTypes != null) {
					// For example, available types news and events give "?slug.in=news,events",
					// which limits the channel list to those slugs.
					url += "?slug.in=" + string.Join(",", NKManager.SharedManager.availableDataTypes);
				}
				// The tasks are started here and awaited only later, so the enabled downloads
				// overlap.
				channelsTask = GetConfigAsync(url);
			}

			if (NKManager.SharedManager.applicationWithCustomers) {
				customersTask = GetConfigAsync(NKHttpEndpoints.CustomerCustomFields());
			}

			if (NKManager.SharedManager.applicationWithProducts) {
				productsTask = GetConfigAsync(NKHttpEndpoints.ProductCustomFields());
			}

			// A type that is turned off leaves its token null, and MergeConfigurations treats that
			// as absent.
			if (channelsTask != null) {
				channels = await channelsTask;
			}

			if (customersTask != null) {
				customers = await customersTask;
			}

			if (productsTask != null) {
				products = await productsTask;
			}

			// With no configuration downloaded there is nothing to save, and the stored one stays.
			JToken configuration = MergeConfigurations(channels, customers, products);
			changed = configuration != null && await SaveConfigAsync(configuration);

			return changed;
		}

		public async Task<bool> SynchronizeDataAsync()
		{
			bool changed = false;

			//OK. This will loop thru channels and synchronize everything in parallel.
            IEnumerable<Task<bool>> syncTasks = ChannelNamesToSync().Select(slug => SynchronizeChannelAsync(slug));

			// The results come back in the same order as the slugs. Each pull catches its own
			// exceptions, so one channel cannot stop the others.
			bool[] results = await Task.WhenAll(syncTasks);

			// The result is true if any channel reported a change.
			foreach (bool r in results) {
				changed = changed || r;
			}

			return changed;
		}

		public async Task<bool> SynchronizeChannelAsync(String slug)
		{
			// Without refresh, the pull is incremental whenever the channel has synced before.
			return await SynchronizeChannelAsync(slug, false);
		}

		public async Task<bool> SynchronizeChannelAsync(String slug, bool refresh)
		{
			bool changed = false;
			// One transaction covers every local save and delete for this channel, so the pull is
			// applied as a whole or not at all.
			NKDbTransaction transaction = NKPersistence.SharedManager.GetTransaction();

			try {
				NKChannel channel = NKChannel.FindBySlug(slug);

				if (channel != null) {
					// The sync mark is taken before the fetch, so an entry changed on the server
					// while this pull runs is fetched again by the next one.
					DateTime syncStart = DateTime.Now;

					NKQuery<NKObject> query = NKObject.GetQuery(slug).PerPage(100).UseCloudDataStore();
					// On a first sync (no last_sync) or a refresh, the whole channel is fetched.
					// The >= comparison also returns entries stamped exactly at the mark.
					if (channel.last_sync != null && refresh == false) {
						query = query.WhereGreaterThanOrEqualTo("updated_at", channel.last_sync);
					}

					var entries = (await query.FindAsync()).ToList();
					changed = entries.Count > 0;

					// The local wipe comes after the fetch, so if the fetch throws, the existing
					// local data stays. A refresh counts as a change even when the server returns
					// no entries.
					if (channel.last_sync != null && refresh) {
						//wipe all, we need to do a fresh pull
						await NKObject.DeleteAllObjectsLocallyAsync(slug);
						changed = true;
					}

					IEnumerable<Task> saveTasks = entries.Select(entry => entry.SaveObjectLocallyAsync(transaction));
					await Task.WhenAll(saveTasks);

					// The deletion feed is read only on incremental runs, because full pulls
					// either start from nothing or follow a wipe.
					if (channel.last_sync != null && refresh == false) {
						var deletedObjects = (await GetDeletedEntriesAsync(channel)).ToList();
						IEnumerable<Task> deleteTasks = deletedObjects.Select(deletable => deletable.DeleteObjectLocallyAsync(transaction));
						await Task.WhenAll(deleteTasks);
						changed |= deletedObjects.Count > 0;
					}

					// The commit comes before the mark is moved, so if the commit throws,
					// last_sync stays where it was and the same window is fetched again.
					await transaction.CommitAsync();
					channel.Set("last_sync", syncStart);
					await channel.SaveAsync();
				}
			} catch (Exception e) {
				// The exception is logged and swallowed, so one failing channel does not fault the
				// Task.WhenAll that runs the others. The writes made so far are dropped, so the
				// store is given back and the next run fetches the same window again.
				NKLogger.Error("{0} Exception caught.", e);
				transaction.Rollback();
			}

			return changed;
		}


		public async Task<IEnumerable<NKObject>> GetDeletedEntriesAsync(NKChannel channel)
		{
			NKHttpConnection remote = NKManager.SharedManager.remote;
			string endpoint = NKHttpEndpoints.DeletedEntriesForChannelWithSlug(channel.slug);

			Dictionary<string, object> parameters = new Dictionary<string, object>();
			// Uses the same last_sync as the update query. It is read before
			// SynchronizeChannelAsync replaces it.
			parameters.Add("deleted_at.gte", channel.last_sync);

			JToken JsonBody = await remote.GetAsync(endpoint, parameters);

			List<NKObject> deletableObjects = new List<NKObject>();

			// Each returned element gives its type and id, which are enough to build an NKObject
			// handle that DeleteObjectLocallyAsync can act on.
			foreach (JObject deletedObj in JsonBody.Children<JObject>()) {
				string slug = deletedObj["type"].ToObject<string>();
				string id = deletedObj["id"].ToObject<string>();
				deletableObjects.Add(new NKObject(slug, id));
			}

			return deletableObjects;
		}

		#endregion

		#region Availability

		public bool IsAvailableForOfflineAccess(String channel)
		{
			//Everything is synchronizable.
			if (NKManager.SharedManager.cacheAllDataTypes)
				return true;

			// cacheAllDataTypes overrides the list. Otherwise a channel is available only if it is
			// named in cachedDataTypes, and a null list makes nothing available.
			return (NKManager.SharedManager.cachedDataTypes != null && NKManager.SharedManager.cachedDataTypes.Contains(channel));
		}

		public IEnumerable<string> ChannelNamesToSync()
		{
			if (NKManager.SharedManager.cacheAllDataTypes) {
				// With everything cached, every data type known to the local persistence is
				// synced.
				return NKPersistence.SharedManager.GetAllDataTypes();
			} else {
				// A null list means no type is cached, so nothing is synchronized.
				return NKManager.SharedManager.cachedDataTypes ?? Enumerable.Empty<string>();
			}
		}

		#endregion

		#region Helper Functions

		/// <summary>
		/// An NKException from the remote becomes null, so a failing download is treated as absent
		/// instead of failing the whole configuration pass. Other exception types still propagate.
		/// </summary>
		async Task<JToken> GetConfigAsync(string url)
		{
			JToken config;

			try {
				config = await NKManager.SharedManager.remote.GetAsync(url);
			} catch (NKException) {
				config = null;
			}

			return config;
		}

		JToken MergeConfigurations(JToken channels, JToken customers, JToken products)
		{
			// The nested ifs return null only when all three downloads are null.
			if (channels == null)
				if (customers == null)
					if (products == null)
						return null;

			// The channel list is copied, and customers and products are appended to it as extra
			// channels. For example, two channels plus both custom field sets give four elements.
			JArray channelsConfig = channels != null ? channels.ToObject<JArray>() : new JArray();

			if (customers != null) {
				//convert this into a channel object.
				channelsConfig.Add(ConvertCustomizationsToChannel("customers", customers));
			}

			if (products != null) {
				//convert this into a channel object.
				channelsConfig.Add(ConvertCustomizationsToChannel("products", products));
			}

			return JToken.FromObject(channelsConfig);
		}

		JToken ConvertCustomizationsToChannel(string type, JToken customizations)
		{
			JObject channelConfig = new JObject();
			// The id and slug are both the type name, so SaveConfigAsync keys this entry as
			// "customers" or "products" and builds field keys such as "customers_email".
			channelConfig.Add(new JProperty("id", type));
			channelConfig.Add(new JProperty("slug", type));

			JArray fields = customizations.ToObject<JArray>();

			if (type == "customers") {
				// The built-in customer fields are appended after the server's custom fields.
				// Products get no extra fields.
				fields.Add(JObject.Parse("{\"name\":\"email\",\"type\":\"string\",\"required\":true}"));
				fields.Add(JObject.Parse("{\"name\":\"firstname\",\"type\":\"string\",\"required\":true}"));
				fields.Add(JObject.Parse("{\"name\":\"lastname\",\"type\":\"string\",\"required\":true}"));
				fields.Add(JObject.Parse("{\"name\":\"name\",\"type\":\"string\",\"required\":true}"));
				fields.Add(JObject.Parse("{\"name\":\"session_token\",\"type\":\"string\",\"required\":false}"));
			}

			channelConfig.Add("customizations", fields);

			return JToken.FromObject(channelConfig);
		}

		async Task<bool> SaveConfigAsync(JToken configuration)
		{
			bool changed = false;

			// These snapshots act as leftover lists: each stored item that is matched in the
			// configuration is removed from them, and whatever remains at the end is destroyed.
			List<NKChannel> channelsBeforeSync = NKChannel.GetAllChannels().ToList();
			List<NKField> fieldsBeforeSync = NKField.GetAllFields().ToList();
			List<NKFieldOption> optionsBeforeSync = NKFieldOption.GetAllOptions().ToList();

			NKDbTransaction transaction = NKPersistence.SharedManager.GetTransaction();

			foreach (JObject channel in configuration.Children<JObject>()) {
				// Stored channels are matched on objectId against the configuration's "id".
				NKChannel storedChannel = channelsBeforeSync.Find(element => element.objectId == channel["id"].ToObject<string>());

				if (storedChannel == null) {
					storedChannel = new NKChannel(channel["id"].ToObject<string>());
				}
				// For a newly created channel this Remove finds nothing and does nothing.
				channelsBeforeSync.Remove(storedChannel);

				storedChannel.Set("slug", channel["slug"].ToObject<string>());
				changed |= storedChannel.Save(transaction);

				foreach (NKField field in storedChannel.fields) {
					int indexOfStoredField = fieldsBeforeSync.IndexOf(field);

					if (indexOfStoredField >= 0) {
						fieldsBeforeSync.RemoveAt(indexOfStoredField);
					}
				}

				// The channel's field list is rebuilt below in the order the customizations
				// arrive.
				storedChannel.fields.Clear();

				JArray customizations = channel["customizations"].ToObject<JArray>();
				foreach (JObject customization in customizations) {
					// For example, slug "products" and name "color" give the key "products_color".
					String primaryKeyForField = storedChannel.slug + "_" + customization["name"].ToObject<string>();

					NKField field = fieldsBeforeSync.Find(element => element.primaryKey == primaryKeyForField);

					if (field == null) {
						field = new NKField(storedChannel, primaryKeyForField);
					}
					fieldsBeforeSync.Remove(field);

					field.Set("name", customization["name"].ToObject<string>());
					// "reference" is optional, and the null-conditional call leaves the field's
					// reference null when it is absent.
					field.Set("reference", customization["reference"]?.ToObject<string>());

					String cType = customization["type"].ToObject<string>();
					// Any type string not listed below is stored as String.
					switch (cType) {
						case "string":
							field.Set("type", NKFieldType.String);
							break;
						case "multitext":
							field.Set("type", NKFieldType.Multitext);
							break;
						case "integer":
							field.Set("type", NKFieldType.Integer);
							break;
						case "float":
							field.Set("type", NKFieldType.Float);
							break;
						case "text":
							field.Set("type", NKFieldType.Text);
							break;
						case "date":
							field.Set("type", NKFieldType.Date);
							break;
						case "boolean":
							field.Set("type", NKFieldType.Boolean);
							break;
						case "file":
							field.Set("type", NKFieldType.File);
							break;
						case "has_one":
							field.Set("type", NKFieldType.HasOne);
							break;
						case "has_many":
							field.Set("type", NKFieldType.HasMany);
							break;
						case "select":
							field.Set("type", NKFieldType.Select);
							break;
						case "radios":
							field.Set("type", NKFieldType.Radios);
							break;
						case "checkboxes":
							field.Set("type", NKFieldType.Checkboxes);
							break;
						default:
							field.Set("type", NKFieldType.String);
							break;
					}
					// Unlike "reference", "required" is read without a null check.
					field.Set("required", customization["required"].ToObject<bool>());

					storedChannel.fields.Add(field);
					changed |= field.Save(transaction);

					foreach (NKFieldOption option in field.options) {
						int indexOfStoredOption = optionsBeforeSync.IndexOf(option);

						if (indexOfStoredOption >= 0)
							optionsBeforeSync.RemoveAt(indexOfStoredOption);
					}

					field.options.Clear();

					if (customization["options"] != null) {

						foreach (JObject option in customization["options"]) {
							// The option's key becomes its objectId, its label becomes its name,
							// and its value becomes its slug.
							String optionId = option["key"].ToObject<string>();

							NKFieldOption renlelixOption = optionsBeforeSync.Find(element => element.objectId == optionId);

							if (renlelixOption == null) {
								renlelixOption = new NKFieldOption(field, optionId);
							}
							optionsBeforeSync.Remove(renlelixOption);

							renlelixOption.Set("name", option["label"].ToObject<string>());
							renlelixOption.Set("slug", option["value"].ToObject<string>());

							field.options.Add(renlelixOption);
							changed |= renlelixOption.Save(transaction);

						} //FOR EACH OPTION IN CUSTOMIZATION
					}

				} //FOR EACH CUSTOMIZATION


			} //FOR EACH CHANNEL

			// Leftovers are destroyed after the commit and outside the transaction, in the order
			// options, fields, then channels, so children go before the items that hold them.
			transaction.Commit();

			if (optionsBeforeSync.Count > 0) {
				changed = true;
				DeleteObjects(optionsBeforeSync);
			}

			if (fieldsBeforeSync.Count > 0) {
				changed = true;
				DeleteObjects(fieldsBeforeSync);
			}

			if (channelsBeforeSync.Count > 0) {
				changed = true;
				DeleteObjects(channelsBeforeSync);
			}

			return changed;
		}

		/// <summary>
		/// Calls Destroy on each leftover object in turn.
		/// </summary>
		void DeleteObjects<T>(IEnumerable<T> objects) where T : NkDbObject
		{
			foreach (T t in objects) {
				t.Destroy();
			}
		}

		#endregion
	}
}
