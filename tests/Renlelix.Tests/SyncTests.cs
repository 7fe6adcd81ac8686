using System;
using System.IO;
using System.Linq;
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
            Assert.True(File.Exists(Path.Combine(_kit.DataFolder, "renlelix.sqlite")));
            Assert.True(NKManager.SharedManager.database.GetTableSchemaForTableName("PreloadMarker").ContainsKey("note"));
        }

        [Fact]
        public async Task ConfigurationSyncStoresChannelsFieldsAndOptionsAndASecondSyncKeepsThem()
        {
            Assert.True(_kit.FirstSyncChanged);
            var schema = NKPersistence.SharedManager.GetTableSchemaForClassName("spelfiches");
            Assert.Contains("leeftijd", schema.Keys);
            Assert.Equal("spelfiches", NKField.Find("spelfiches_leeftijd").channel.slug);
            int fields = NKField.GetAllFields().Count();
            int options = NKFieldOption.GetAllOptions().Count();

            Assert.False(await NKIntegration.SharedManager.SynchronizeConfigAsync());

            Assert.Equal(2, NKChannel.GetAllChannels().Count());
            Assert.Equal(fields, NKField.GetAllFields().Count());
            Assert.Equal(options, NKFieldOption.GetAllOptions().Count());
            Assert.Equal("spelfiches", NKField.Find("nieuws_spelfiche").reference);
        }

        [Fact]
        public async Task ANewFieldWidensTheChannelTable()
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            ((JArray)data["channels"][0]["customizations"]).Add(new JObject { { "name", "duur" }, { "type", "integer" }, { "required", false } });
            string file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToString());
            using (var wider = KitFixture.StartServer(file))
            {
                try
                {
                    Environment.SetEnvironmentVariable("RENLELIX_ENDPOINT", wider.Endpoint);
                    RenlelixKit.InitializeWithToken("test-token");
                    Assert.True(await RenlelixKit.SynchronizeAsync());
                    Assert.Contains("duur", NKPersistence.SharedManager.GetTableSchemaForClassName("spelfiches").Keys);
                    Assert.Equal("integer", NKPersistence.SharedManager.GetChannelForClassName("spelfiches").GetFieldType("duur"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("RENLELIX_ENDPOINT", _kit.Server.Endpoint);
                    RenlelixKit.InitializeWithToken("test-token");
                }
            }
            Assert.True(await RenlelixKit.SynchronizeAsync());
            Assert.Null(NKField.Find("spelfiches_duur"));
        }

        [Fact]
        public async Task IncrementalPullBringsChangesAndServerDeletions()
        {
            var before = NKChannel.FindBySlug("spelfiches").last_sync;
            int likes = (int)_kit.Send(HttpMethod.Post, "functions/like", new JObject { { "id", "f007" } });
            string id = (string)_kit.Send(HttpMethod.Post, "channels/spelfiches/entries", new JObject { { "naam", "Verstoppertje" } })["id"];

            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches");
            Assert.Equal(likes, (await new NKQuery<Game>().WhereEqualTo("objectId", "f007").FirstAsync()).Get<int>("likes"));
            Assert.NotNull(await new NKQuery<Game>().WhereEqualTo("objectId", id).FirstAsync());
            Assert.True(NKChannel.FindBySlug("spelfiches").last_sync > before);

            _kit.Send(HttpMethod.Delete, "channels/spelfiches/entries/" + id);
            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches");
            Assert.Null(await new NKQuery<Game>().WhereEqualTo("objectId", id).FirstAsync());
        }

        [Fact]
        public async Task RefreshWipesTheLocalEntriesAndPullsAgain()
        {
            var stray = new NKEntry("spelfiches", "stray000000000000000001");
            stray.Set("naam", "Only here");
            stray.Save();

            await NKIntegration.SharedManager.SynchronizeChannelAsync("spelfiches", true);

            Assert.Null(await new NKQuery<Game>().WhereEqualTo("objectId", stray.objectId).FirstAsync());
            Assert.Equal(((JArray)_kit.Send(HttpMethod.Get, "channels/spelfiches/entries?per_page=100")).Count, await new NKQuery<Game>().CountAsync());
        }
    }
}
