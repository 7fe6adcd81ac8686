/*
 * Exercises saving, deleting and fetching game objects against the KitFixture's server and the
 * local store, and checks the eviction order of the object cache. Every test in the "Kit"
 * collection shares one fixture, so tests that create server entries delete them again. Option
 * fields are set by label, and the server is expected to hold option ids while local reads give
 * the labels back.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renlelix;
using Xunit;

namespace Renlelix.Tests
{
    [Collection("Kit")]
    public class SaveTests
    {
        readonly KitFixture _kit;

        public SaveTests(KitFixture kit)
        {
            _kit = kit;
        }

        [Fact]
        public async Task SaveCreatesThenUpdatesOnTheServerAndLocally()
        {
            var game = new Game();
            game.Set("naam", "Estafette");
            game.Set("type", "Denkspel");
            game.Set("likes", 4);
            game.Set("terrein", new[] { "Buiten", "forest" });
            // Standard error is captured only around the first save and restored in finally, so a
            // failing save cannot leave the console redirected for later tests.
            var log = new StringWriter();
            var standardError = Console.Error;
            Console.SetError(log);
            try
            {
                await game.SaveAsync();
            }
            finally
            {
                Console.SetError(standardError);
            }
            // The save must not print the game's field values to standard error.
            Assert.DoesNotContain("Estafette", log.ToString());

            Assert.NotNull(game.objectId);
            // On the server, labels are stored as option ids: "Denkspel" becomes "s02" and the two
            // terrain values become "r01" and "r07".
            var created = _kit.Server.Entry("spelfiches", game.objectId);
            Assert.Equal("s02", (string)created["type"]);
            Assert.Equal(new[] { "r01", "r07" }, created["terrein"].ToObject<string[]>());
            // Reading back through a query turns the ids into labels again, in the order they were
            // set.
            var createdLocally = await new NKQuery<Game>().WhereEqualTo("objectId", game.objectId).FirstAsync();
            Assert.Equal("Denkspel", createdLocally.Type);
            Assert.Equal(new[] { "Buiten", "forest" }, createdLocally.Get<string[]>("terrein"));

            // Setting an option by its id works as well: the server keeps "s03", while the local
            // copy reads back the label "Tafelspel".
            game.Set("type", "s03");
            // Increment changes the value in memory and returns it, so 4 becomes 5 before any
            // save.
            Assert.Equal(5, game.Increment("likes"));
            await game.SaveAsync();

            var stored = _kit.Server.Entry("spelfiches", game.objectId);
            Assert.Equal("s03", (string)stored["type"]);
            Assert.Equal(5, (int)stored["likes"]);
            var local = await new NKQuery<Game>().WhereEqualTo("objectId", game.objectId).FirstAsync();
            Assert.Equal("Tafelspel", local.Type);
            Assert.Equal(5, local.Get<int>("likes"));

            // Removes the entry so that later tests on the shared fixture see the original data.
            await game.DeleteAsync();
        }

        [Fact]
        public async Task DeleteRemovesTheEntryOnTheServerAndLocally()
        {
            var game = new Game();
            game.Set("naam", "Blindemanneke");
            await game.SaveAsync();

            await game.DeleteAsync();

            // Both stores must forget the entry: the server has no entry, and a query limited to
            // the local store finds nothing.
            Assert.Null(_kit.Server.Entry("spelfiches", game.objectId));
            Assert.Null(await new NKQuery<Game>().UseLocalDataStore().WhereEqualTo("objectId", game.objectId).FirstAsync());
        }

        [Fact]
        public async Task FetchReadsTheCacheTheLocalStoreOrTheServer()
        {
            // f003 is in the fixture data, so FetchIfNeeded fills Naam even though only the id was
            // given.
            var cached = NKObject.InitializeWithObjectId<Game>("f003");
            await cached.FetchIfNeededAsync();
            Assert.Equal("Wie ben ik?", cached.Naam);

            var entry = new NKEntry("spelfiches", "local00000000000000000001");
            entry.Set("naam", "Alleen lokaal");
            entry.Save();
            var local = (Game)NKObject.InitializeWithObjectId<Game>(entry.objectId).FetchFromCache();
            await local.FetchAsync();
            Assert.Equal("Alleen lokaal", local.Naam);
            // Changing objectId and saving moves the row: the old id is no longer found, and the
            // new id carries the same name.
            entry.Set("objectId", "local00000000000000000002");
            entry.Save();
            Assert.Null(NKEntry.Find("spelfiches", "local00000000000000000001"));
            Assert.Equal("Alleen lokaal", NKEntry.Find("spelfiches", "local00000000000000000002").Get("naam"));
            // Destroy after setting yet another id still removes the row that was saved under the
            // previous id.
            entry.Set("objectId", "local00000000000000000003");
            entry.Destroy();
            Assert.Null(NKEntry.Find("spelfiches", "local00000000000000000002"));

            string id = (string)_kit.Send(HttpMethod.Post, "channels/spelfiches/entries", new JObject { { "naam", "Alleen op de server" } })["id"];
            var remote = NKObject.InitializeWithObjectId<Game>(id);
            // An object that has only an id and has not been fetched still counts as new.
            Assert.True(remote.IsNew());
            await remote.FetchIfNeededAsync();
            Assert.Equal("Alleen op de server", remote.Naam);
            _kit.Send(HttpMethod.Delete, "channels/spelfiches/entries/" + id);
        }

        [Fact]
        public void TheCacheForgetsTheLeastRecentlyUsedObject()
        {
            // Capacity 2: reading "a" after "b" was added makes "b" the least recently used, so
            // adding "c" evicts "b" and keeps "a" and "c".
            var cache = new LRUCache(2);
            cache["a"] = new Game();
            cache["b"] = new Game();
            Assert.NotNull(cache["a"]);

            cache["c"] = new Game();

            Assert.Null(cache["b"]);
            Assert.NotNull(cache["a"]);
            Assert.NotNull(cache["c"]);
        }
    }
}
