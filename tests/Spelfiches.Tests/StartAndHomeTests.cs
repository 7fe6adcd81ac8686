/*
 * Checks what a user sees as the example app starts and on its home page. A first start syncs
 * before home appears, a later start shows home at once and syncs behind it, and a first start
 * without network is retried on the next start. Home's buttons and the behaviour of back are
 * covered as well.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Spelfiches.Tests
{
    public class StartAndHomeTests
    {
        [Fact]
        public void FirstStartSyncsBeforeTheHomePageAndALaterStartSyncsBehindIt()
        {
            using (var phone = new Phone())
            {
                // With no commands, the output holds only the start screen; by then the local
                // store has the fixture games and the settings mark the app as initialized.
                var first = Phone.Screens(phone.Run());
                Assert.StartsWith("analytics screen LoadingPage\nanalytics screen HomePage\nscreen: Games\n", first[0]);
                Assert.Equal("Kennismakingsbal", phone.Stored("f007", "naam"));
                Assert.True((bool)phone.Setting()["spelfiches_initialized"]);

                // An entry added on the server after the first start reaches the local store
                // during the next start, where the search finds it.
                phone.Send(HttpMethod.Post, "channels/spelfiches/entries", new JObject { { "naam", "Verstoppertje" } });
                var later = Phone.Screens(phone.Run("tap SEARCH", "type verstop", "tap SEARCH", "select 0"));
                Assert.StartsWith("analytics screen LoadingPage\nanalytics screen HomePage\nscreen: Games\n", later[0]);
                Assert.Contains("row 0: Verstoppertje", later[3]);
                // A game with no ages, terrains or type opens too.
                Assert.Contains("screen: Game\ntoolbar: icon_heart_empty.png\nimage: icon_fiche.png\nlabel: VERSTOPPERTJE\n", later[4]);
            }
        }

        [Fact]
        public void AFirstStartWithoutNetworkSyncsAgainOnTheNextStart()
        {
            using (var phone = new Phone())
            {
                phone.Endpoint = Phone.Offline();
                Assert.Contains("screen: Games\n", Phone.Screens(phone.Run())[0]);
                // When offline, the app still reaches home but must not mark itself as
                // initialized.
                Assert.False(File.Exists(Path.Combine(phone.DataFolder, "settings.json")) && (bool?)phone.Setting()["spelfiches_initialized"] == true);

                phone.Endpoint = phone.Server.Endpoint;
                // Back online, the next start runs the sync that was missed.
                phone.Run();
                Assert.Equal("Kennismakingsbal", phone.Stored("f007", "naam"));
                Assert.True((bool)phone.Setting()["spelfiches_initialized"]);
            }
        }

        [Fact]
        public void HomeOpensTheInfoPageTheSearchPageAndARandomGame()
        {
            using (var phone = new Phone())
            {
                var screens = Phone.Screens(phone.Run("tap INFO", "back", "tap SEARCH", "back", "tap RANDOM"));

                Assert.Contains("screen: Info\n", screens[1]);
                Assert.Contains("label: Version 1.0.1\n", screens[1]);
                Assert.Contains("screen: Search\n", screens[3]);
                Assert.Contains("screen: Game\n", screens[5]);
                Assert.Contains("analytics screen FichePage fiche=", screens[5]);
            }
        }

        [Fact]
        public void BackPopsWithAClickAndStaysAtTheHomePage()
        {
            using (var phone = new Phone())
            {
                var screens = Phone.Screens(phone.Run("tap SEARCH", "back", "back"));

                // Back from the search page plays a click and shows home; a second back at home
                // stays there and plays no sound.
                Assert.Contains("> back\nsound Birdy_Button", screens[2]);
                Assert.Contains("screen: Games\n", screens[2]);
                Assert.Equal("> back\nscreen: Games\nbutton: SEARCH\nbutton: RANDOM\nbutton: INFO\n", screens[3]);
            }
        }
    }
}
