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
                var first = Phone.Screens(phone.Run());
                Assert.StartsWith("analytics screen LoadingPage\nanalytics screen HomePage\nscreen: Games\n", first[0]);
                Assert.Equal("Kennismakingsbal", phone.Stored("f007", "naam"));
                Assert.True((bool)phone.Setting()["spelfiches_initialized"]);

                phone.Send(HttpMethod.Post, "channels/spelfiches/entries", new JObject { { "naam", "Verstoppertje" } });
                var later = Phone.Screens(phone.Run("tap SEARCH", "type verstop", "tap SEARCH"));
                Assert.StartsWith("analytics screen LoadingPage\nanalytics screen HomePage\nscreen: Games\n", later[0]);
                Assert.Contains("row 0: Verstoppertje", later[3]);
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

                Assert.Contains("> back\nsound Birdy_Button", screens[2]);
                Assert.Contains("screen: Games\n", screens[2]);
                Assert.Equal("> back\nscreen: Games\nbutton: SEARCH\nbutton: RANDOM\nbutton: INFO\n", screens[3]);
            }
        }
    }
}
