/*
 * Checks how the kit keeps its local SQLite copy in step with the fixture's server. It covers the
 * preload database on first start, configuration sync of channels, fields and options, incremental
 * pulls of entries and deletions, and a full refresh. Helpers point the kit at a second server
 * built from changed data, or at a proxy in front of the fixture's server. They point it back in a
 * finally block, because every test in the Kit collection shares one kit and one server. The proxy
 * can answer chosen paths with 503 and run code between the server's answer and its reply, which
 * lets a test fail a pull midway or change data while a pull runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renlelix;
using Xunit;

namespace Renlelix.Tests
{
    [Collection("Kit")]
    public class SyncTests
    {
        readonly KitFixture _kit;

        public SyncTests(KitFixture kit)
        {
            _kit = kit;
        }

        [Fact]
        public void FirstStartOpensThePreloadDatabaseInTheDataFolder()
        {
            // The first start places the preload database in the data folder, and its
            // PreloadMarker table must be readable through the shared manager's database.
            Assert.True(File.Exists(Path.Combine(_kit.DataFolder, "renlelix.sqlite")));
            Assert.True(NKManager.SharedManager.database.GetTableSchemaForTableName("PreloadMarker").ContainsKey("note"));
        }

        [Fact]
        public async Task ConfigurationSyncStoresChannelsFieldsAndOptionsAndASecondSyncKeepsThem()
        {
            // The fixture's own first sync must have reported changes; the counts taken here are
            // the reference for the syncs that follow.
            Assert.True(_kit.FirstSyncChanged);
            var schema = NKPersistence.SharedManager.GetTableSchemaForClassName("spelfiches");
            Assert.Contains("leeftijd", schema.Keys);
            Assert.Equal("spelfiches", NKField.Find("spelfiches_leeftijd").channel.slug);
            int fields = NKField.GetAllFields().Count();
            int options = NKFieldOption.GetAllOptions().Count();

            // A second configuration sync against unchanged data reports no change and must
            // neither add nor drop channels, fields or options.
            Assert.False(await NKIntegration.SharedManager.SynchronizeConfigAsync());

            Assert.Equal(2, NKChannel.GetAllChannels().Count());
            Assert.Equal(fields, NKField.GetAllFields().Count());
            Assert.Equal(options, NKFieldOption.GetAllOptions().Count());
            // A reference field keeps the slug of the channel it points to, and an option keeps
            // the id of its field.
            Assert.Equal("spelfiches", NKField.Find("nieuws_spelfiche").reference);
            Assert.Equal("spelfiches_type", NKFieldOption.Find("s01").fieldId);
            Assert.Contains("s01", NKFieldOption.GetAllOptionIds().Select(o => o.objectId));

            // A sync whose configuration download fails keeps the stored configuration.
            await ThroughProxy(path => path.EndsWith("/channels"), path => { }, () => RenlelixKit.SynchronizeAsync());
            Assert.Equal(2, NKChannel.GetAllChannels().Count());
            Assert.Equal(fields, NKField.GetAllFields().Count());
        }

        [Fact]
        public async Task ANewFieldWidensTheChannelTable()
        {
            // Adds an integer field "duur" to the first channel's customizations; after that sync,
            // the channel table has a column for it with that type.
            await SyncWithChangedFields(
                fields => fields.Add(new JObject { { "name", "duur" }, { "type", "integer" }, { "required", false } }),
                () =>
                {
                    Assert.Contains("duur", NKPersistence.SharedManager.GetTableSchemaForClassName("spelfiches").Keys);
                    Assert.Equal("integer", NKPersistence.SharedManager.GetChannelForClassName("spelfiches").GetFieldType("duur"));
                });
            // Once the helper has synced against the fixture's server again, no field record for
            // duur is left.
            Assert.Null(NKField.Find("spelfiches_duur"));
        }

        [Fact]
        public async Task ARenamedOptionOrARetypedFieldIsSeenAfterTheNextSync()
        {
            await SyncWithChangedFields(
                fields =>
                {
                    // The field materiaal is retyped to string, and the first option of type gets
                    // a new label.
                    fields.Single(f => (string)f["name"] == "materiaal")["type"] = "string";
                    fields.Single(f => (string)f["name"] == "type")["options"][0]["label"] = "Rennend spel";
                },
                () =>
                {
                    Assert.Equal("string", NKPersistence.SharedManager.GetChannelForClassName("spelfiches").GetFieldType("materiaal"));
                    Assert.Contains("Rennend spel", NKObject.GetPossibleFieldOptionValues<Game>("type"));
                });
            // After the sync against the unchanged data, the original label is offered again.
            Assert.Contains("Actief spel", NKObject.GetPossibleFieldOptionValues<Game>("type"));
        }

        /// <summary>
        /// Syncs against a server whose spelfiches fields are changed as given, checks, then
        /// syncs against the fixture's server again.
        /// </summary>
        async Task SyncWithChangedFields(Action<JArray> change, Action check)
        {
            // The data is read from the test's base directory, so the changes never touch the file
            // the fixture's server runs on.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            change((JArray)data["channels"][0]["customizations"]);
            // The changed data goes to a temporary file and a second server is started on it; the
            // using block disposes that server at its end.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToString());
            using (var changed = KitFixture.StartServer(file))
            {
                try
                {
                    KitFixture.UseEndpoint(changed.Endpoint);
                    // True means the sync found changes, which the changed fields ensure.
                    Assert.True(await RenlelixKit.SynchronizeAsync());
                    check();
                }
                finally
                {
                    // Restored in finally, so a failing check still leaves the kit on the shared
                    // server.
                    KitFixture.UseEndpoint(_kit.Server.Endpoint);
                }
            }
            // Syncing against the original data must report changes again, which puts the
            // configuration back for later tests.
            Assert.True(await RenlelixKit.SynchronizeAsync());
        }

        [Fact]
        public async Task IncrementalPullBringsChangesAndServerDeletions()
        {
            // The stamp before the pull, which the pull must move forward.
            var before = NKChannel.FindBySlug("spelfiches").last_sync;
            // The like function returns the entry's new count, and the pull must bring that count
            // into the local copy.
            int likes = (int)_kit.Send(HttpMethod.Post, "functions/like", new JObject { { "id", "f007" } });
            string id = (string)_kit.Send(HttpMethod.Post, "channels/spelfiches/entries", new JObject { { "naam", "Verstoppertje" } })["id"];

            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches");
            Assert.Equal(likes, (await new NKQuery<Game>().WhereEqualTo("objectId", "f007").FirstAsync()).Get<int>("likes"));
            Assert.NotNull(await new NKQuery<Game>().WhereEqualTo("objectId", id).FirstAsync());
            var channel = NKChannel.FindBySlug("spelfiches");
            Assert.True(channel.last_sync > before);
            // The typed last_sync property and the stored value must agree.
            Assert.Equal(channel.last_sync, channel.Get<DateTime?>("last_sync"));

            // An entry deleted on the server is removed locally by the next pull.
            _kit.Send(HttpMethod.Delete, "channels/spelfiches/entries/" + id);
            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches");
            Assert.Null(await new NKQuery<Game>().WhereEqualTo("objectId", id).FirstAsync());

            // Without channels kept offline there is nothing to pull.
            var cached = NKManager.SharedManager.cachedDataTypes;
            // With no cached data types, the data sync has no channel to pull and reports false;
            // the value is restored in finally so later tests keep pulling.
            NKManager.SharedManager.cachedDataTypes = null;
            try
            {
                Assert.False(await NKIntegration.SharedManager.SynchronizeDataAsync());
            }
            finally
            {
                NKManager.SharedManager.cachedDataTypes = cached;
            }
        }

        [Fact]
        public async Task AnEntryLikedWhileAPullRunsComesWithTheNextPull()
        {
            int likes = 0;
            bool liked = false;
            // Runs once, on the first answer to the spelfiches entries list. It runs after the
            // server has answered and before the proxy passes that answer on, so the like lands
            // while the pull is in flight and is missing from its page.
            Action<string> likeWhileAnswering = path =>
            {
                if (!liked && path.EndsWith("/spelfiches/entries"))
                {
                    liked = true;
                    likes = (int)_kit.Send(HttpMethod.Post, "functions/like", new JObject { { "id", "f006" } });
                    // The pull's own stamp falls in a later second than the like.
                    Task.Delay(1100).Wait();
                }
            };
            // No path fails here; the proxy only runs the like.
            await ThroughProxy(path => false, likeWhileAnswering, () => NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches"));

            // The second pull must bring the like made during the first pull, so a pull's window
            // may not skip changes made while it was running.
            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches");
            Assert.Equal(likes, (await new NKQuery<Game>().WhereEqualTo("objectId", "f006").FirstAsync()).Get<int>("likes"));
        }

        [Fact]
        public async Task AFailedPullKeepsNoneOfItsWritesAndTheNextSyncFetchesItsWindowAgain()
        {
            var before = NKChannel.FindBySlug("spelfiches").last_sync;
            // The local like count before the server's like.
            int liked = (await new NKQuery<Game>().WhereEqualTo("objectId", "f005").FirstAsync()).Get<int>("likes");
            int likes = (int)_kit.Send(HttpMethod.Post, "functions/like", new JObject { { "id", "f005" } });
            // The deleted entries request fails with 503, so the pull fails after its entries page
            // has already been read.
            await ThroughProxy(path => path.EndsWith("/deleted_entries"), path => { }, () => NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches"));
            // The failed pull keeps none of its writes: the local likes and the channel's
            // last_sync are unchanged.
            Assert.Equal(liked, (await new NKQuery<Game>().WhereEqualTo("objectId", "f005").FirstAsync()).Get<int>("likes"));
            Assert.Equal(before, NKChannel.FindBySlug("spelfiches").last_sync);

            // The next full sync runs on a worker thread and must finish within 30 seconds; it
            // then has to pull the like that the failed window missed.
            var sync = Task.Run(() => RenlelixKit.SynchronizeAsync());
            Assert.Same(sync, await Task.WhenAny(sync, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal(likes, (await new NKQuery<Game>().WhereEqualTo("objectId", "f005").FirstAsync()).Get<int>("likes"));
        }

        /// <summary>
        /// Runs sync with the kit pointed at a proxy in front of the fixture's server (see
        /// StartProxy), then points the kit back at the server.
        /// </summary>
        async Task ThroughProxy(Func<string, bool> fails, Action<string> answered, Func<Task> sync)
        {
            // Disposing the listener at the end of the block stops the proxy.
            using (var proxy = StartProxy(_kit.Server.Endpoint, fails, answered))
            {
                try
                {
                    // The proxy's only prefix, a local address on a free port, becomes the kit's
                    // endpoint.
                    KitFixture.UseEndpoint(proxy.Prefixes.Single());
                    await sync();
                }
                finally
                {
                    KitFixture.UseEndpoint(_kit.Server.Endpoint);
                }
            }
        }

        /// <summary>
        /// Passes the kit's requests on to the server, but answers those whose path fails says with
        /// 503; answered runs with the path once the server's answer is in, before it is passed back.
        /// </summary>
        static HttpListener StartProxy(string endpoint, Func<string, bool> fails, Action<string> answered)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", KitFixture.FreePort()));
            listener.Start();
            // Requests are handled one at a time on a background task while the listener is
            // listening.
            Task.Run(async () =>
            {
                using (var client = new HttpClient())
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        // A failing path gets status 503 and no body.
                        if (fails(context.Request.Url.AbsolutePath))
                        {
                            context.Response.StatusCode = 503;
                        }
                        else
                        {
                            // Each request is passed on as a GET to the same path and query on the
                            // server, with only the key header copied and no request body.
                            var request = new HttpRequestMessage(HttpMethod.Get, endpoint + context.Request.Url.PathAndQuery.TrimStart('/'));
                            request.Headers.Add("X-Renlelix-Key", context.Request.Headers["X-Renlelix-Key"]);
                            // Only the answer body is passed back; the reply keeps the listener's
                            // default status.
                            byte[] body = await (await client.SendAsync(request)).Content.ReadAsByteArrayAsync();
                            answered(context.Request.Url.AbsolutePath);
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        // Closing the response sends it, and the loop then waits for the next
                        // request.
                        context.Response.Close();
                    }
                }
            });
            return listener;
        }

        [Fact]
        public async Task RefreshWipesTheLocalEntriesAndPullsAgain()
        {
            // An entry that exists only locally and has no update stamp.
            var stray = new NKEntry("spelfiches", "stray000000000000000001");
            stray.Set("naam", "Only here");
            stray.Set("updatedAt", null);
            stray.Save();

            // True asks for a refresh, so local entries are wiped before the pull.
            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches", true);

            Assert.Null(await new NKQuery<Game>().WhereEqualTo("objectId", stray.objectId).FirstAsync());
            // Afterwards, the local count equals the number of entries the server lists in one
            // page of up to 100.
            Assert.Equal(((JArray)_kit.Send(HttpMethod.Get, "channels/spelfiches/entries?per_page=100")).Count, await new NKQuery<Game>().CountAsync());
        }
    }
}
