/*
 * Checks the kit's queries against the data KitFixture synchronised from the server's data file.
 * The first test covers local-store filters, skip and limit, and counts. The second covers typed
 * reads of select, multi-select, file, reference and relation fields. The last covers cloud
 * queries that need several pages.
 */
using System.Linq;
using System.Threading.Tasks;
using Renlelix;
using Xunit;

namespace Renlelix.Tests
{
    [Collection("Kit")]
    public class QueryTests
    {
        /// <summary>
        /// Takes the fixture only so that xUnit sets it up first; it keeps nothing.
        /// </summary>
        public QueryTests(KitFixture kit)
        {
        }

        [Fact]
        public async Task LocalQueriesAsSpelfichesMakesThem()
        {
            // KKER matches Tikkertje only if contains ignores case.
            var byName = await new NKQuery<Game>().UseLocalDataStore().WhereContains("naam", "KKER").FindAsync();
            Assert.Equal(new[] { "Tikkertje" }, byName.Select(g => g.Naam));

            // Multi-select fields are filtered by option id, such as l05, not by label.
            var byAge = await new NKQuery<Game>().UseLocalDataStore().WhereContains("leeftijd", "l05").FindAsync();
            Assert.Equal(new[] { "f002", "f004", "f007" }, byAge.Select(g => g.objectId).OrderBy(i => i));

            var byTypeAndAnimation = new NKQuery<Game>().UseLocalDataStore().WhereEqualTo("type", "s01").WhereEqualTo("speelplaatsanimatie", true);
            Assert.Equal(2, await byTypeAndAnimation.CountAsync());

            // The empty string matches no id. An empty list gives no results rather than every
            // record.
            var liked = await new NKQuery<Game>().UseLocalDataStore().WhereContainedIn("objectId", new[] { "f003", "f006", "" }).FindAsync();
            Assert.Equal(new[] { "f003", "f006" }, liked.Select(g => g.objectId).OrderBy(i => i));
            Assert.Empty(await new NKQuery<Game>().UseLocalDataStore().WhereContainedIn("objectId", new string[0]).FindAsync());
            Assert.Equal(0, await new NKQuery<Game>().UseLocalDataStore().WhereEqualTo("type", "s01").WhereContainedIn("objectId", new string[0]).CountAsync());
            var byLikes = await new NKQuery<Game>().UseLocalDataStore().WhereEqualTo("likes.in", new[] { 12 }).FindAsync();
            Assert.Contains("f001", byLikes.Select(g => g.objectId));

            var first = await new NKQuery<Game>().UseLocalDataStore().Skip(0).Limit(1).FirstAsync();
            var second = await new NKQuery<Game>().UseLocalDataStore().Skip(1).Limit(1).FirstAsync();
            Assert.NotEqual(first.objectId, second.objectId);
            // CountAsync ignores Skip and Limit here: both counts cover every game.
            Assert.Equal(await new NKQuery<Game>().UseLocalDataStore().CountAsync(), await new NKQuery<Game>().UseLocalDataStore().Skip(1).Limit(1).CountAsync());
        }

        [Fact]
        public async Task TypedRecordsReadSelectsFilesAndReferences()
        {
            var game = await new NKQuery<Game>().WhereEqualTo("objectId", "f001").FirstAsync();

            Assert.Equal("Tikkertje", game.Naam);
            Assert.Equal("Tikkertje", game["naam"]);
            Assert.Equal("Actief spel", game.Get<string>("type"));
            // Leeftijd gives the option labels; the server renders the stored ids together with
            // their labels.
            Assert.Equal(new[] { "3-5 infants", "Voor kinderen" }, game.Leeftijd);
            Assert.Equal("tikkertje.png", game.Tekening.Name);
            // The server builds a file's url from its endpoint, files/ and the stored name.
            Assert.EndsWith("/files/tikkertje.png", game.Tekening.Uri.AbsoluteUri);
            int likes;
            Assert.True(game.TryGetValue("likes", out likes));
            Assert.Equal(12, likes);

            var news = await new NKQuery<NewsItem>().WhereEqualTo("objectId", "n001").FirstAsync();
            var linked = news.Get<Game>("spelfiche");
            Assert.Equal("Vlaggenroof", linked.Naam);
            Assert.Equal(new[] { "f004", "f006" }, news.GetRelation<Game>("spelen").GetObjectIds());
            var newsFromServer = await new NKQuery<NewsItem>().UseCloudDataStore().WhereEqualTo("objectId", "n001").FirstAsync();
            // The same relation ids must come back from the cloud store as from the default query
            // above.
            Assert.Equal(new[] { "f004", "f006" }, newsFromServer.GetRelation<Game>("spelen").GetObjectIds());

            Assert.Contains("Voor kinderen", NKObject.GetPossibleFieldOptionValues<Game>("leeftijd"));
            Assert.Contains("l04", NKObject.GetPossibleFieldOptionIds<Game>("leeftijd"));
        }

        [Fact]
        public async Task ServerQueriesFollowEveryPage()
        {
            // With two per page, the server sends a Link header with rel="next" while page times
            // per_page is below the count. With 7 entries, pages 1 to 3 carry one and page 4 does
            // not, since 8 is not below 7.
            var games = (await new NKQuery<Game>().UseCloudDataStore().PerPage(2).FindAsync()).ToList();

            Assert.True(games.Count >= 7);
            // The ids must all be distinct, so no page may be read twice.
            Assert.Equal(games.Count, games.Select(g => g.objectId).Distinct().Count());
            Assert.Contains(games, g => g.objectId == "f007");
            Assert.Equal(games.Count, await new NKQuery<Game>().UseCloudDataStore().PerPage(2).Skip(1).Limit(1).CountAsync());
        }
    }
}
