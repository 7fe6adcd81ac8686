/*
 * Drives the example app through a Phone: each test starts the app as a separate process on its
 * own data folder and server, feeds it commands and checks the printed screens. The tests cover
 * the game sheet, moving between games with pulls, shaking for another game, liking and unliking,
 * and the screen reports of each page. Phone.Screens splits the output on "--\n", so screens[0] is
 * the start screen and screens[n] follows the n-th command of that run.
 */
using System.Linq;
using Xunit;

namespace Spelfiches.Tests
{
    public class FicheTests
    {
        [Fact]
        public void TheSheetShowsTheGameAndPullsMoveThroughTheList()
        {
            using (var phone = new Phone())
            {
                var screens = Phone.Screens(phone.Run("tap SEARCH", "tap SEARCH", "select 3", "pull down", "pull up", "tap logo_jdb_transparent.png"));

                // screens[3] follows "select 3", the sheet of row 3 of the results, since rows
                // count from 0.
                var sheet = screens[3];
                Assert.Contains("screen: Game\ntoolbar: icon_heart_empty.png\nimage: icon_fiche.png\nlabel: TIKKERTJE\n", sheet);
                // Age, terrain and type icons are printed with a separator image between each
                // pair.
                Assert.Contains("image: leeftijd_kinderen.png\nimage: separator.png\nimage: terrein_buiten.png\nimage: separator.png\nimage: type_actief.png\n", sheet);
                // Line breaks in the description print as " / ", so an empty line between
                // paragraphs shows as " /  / ".
                Assert.Contains("label: Eén speler is tikker en probeert de anderen te tikken. /  / Wie getikt is, wordt de nieuwe tikker.\n", sheet);
                Assert.Contains("image: tikkertje.png\n", sheet);
                // The sheet must not print the material heading for this game.
                Assert.DoesNotContain("label: Material:", sheet);
                Assert.Contains("label: Target audience:\nlabel:  • 3-5 infants /  • Voor kinderen\n", sheet);
                Assert.Contains("label: Suitable terrain:\nlabel:  • Buiten /  • Lawn\n", sheet);
                Assert.Contains("label: Game type:\nlabel: Actief spel\n", sheet);
                // The footer logo is the last line of the sheet.
                Assert.EndsWith("image: logo_jdb_transparent.png\n", sheet);

                // Pull down moves to the next game in the list, and pull up moves back to the
                // previous one.
                Assert.Contains("label: VLAGGENROOF\n", screens[4]);
                Assert.Contains("label: TIKKERTJE\n", screens[5]);
                // Tapping the logo opens the organisation's site, with the footer named as the
                // source in the query.
                Assert.Contains("open http://www.youthorganisation.example/?utm_source=games_app_footer", screens[6]);
            }
        }

        [Fact]
        public void AShakeOnASheetOpensAnotherGame()
        {
            using (var phone = new Phone())
            {
                var screens = Phone.Screens(phone.Run("tap RANDOM", "shake", "back"));

                // The FichePage report names the game shown, so different lines before and after
                // the shake mean that another game opened.
                string before = screens[1].Split('\n').First(l => l.StartsWith("analytics screen FichePage"));
                string after = screens[2].Split('\n').First(l => l.StartsWith("analytics screen FichePage"));
                Assert.NotEqual(before, after);
                Assert.Contains("analytics event usage shake_motion\n", screens[2]);
                // Back from the sheet returns to the home screen, not to the earlier sheet.
                Assert.Contains("screen: Games\n", screens[3]);
            }
        }

        [Fact]
        public void LikeAndUnlikeKeepTheSettingAndSyncTheServersCount()
        {
            using (var phone = new Phone())
            {
                // screens[4] follows the heart tap; screens[7] is the favourites page opened from
                // home after two backs.
                var screens = Phone.Screens(phone.Run("tap SEARCH", "tap SEARCH", "select 2", "tap icon_heart_empty.png", "back", "back", "tap icon_starred.png"));

                Assert.Contains("sound Birdy_Done2.wav\nanalytics event usage like Stoelendans\n", screens[4]);
                Assert.Contains("toolbar: icon_heart_filled.png\n", screens[4]);
                Assert.Contains("f002", (string)phone.Setting()["spelfiches_liked_ids"]);
                // The server's count goes from 5 to 6, and the local store holds the same value as
                // a 64-bit integer.
                Assert.Equal(6, (int)phone.Server.Entry("spelfiches", "f002")["likes"]);
                Assert.Equal(6L, phone.Stored("f002", "likes"));
                Assert.Contains("label: You added 1 game / to your favorites.\nrow 0: Stoelendans |", screens[7]);

                // A second run starts a new process on the same data folder, so the liked ids come
                // from the saved settings, and select 0 opens the only favourite.
                screens = Phone.Screens(phone.Run("tap SEARCH", "tap icon_starred.png", "select 0", "tap icon_heart_filled.png", "back"));

                Assert.Contains("sound Birdy_Error1.wav\nanalytics event usage unlike Stoelendans\n", screens[4]);
                Assert.DoesNotContain("f002", (string)phone.Setting()["spelfiches_liked_ids"]);
                // Unliking takes the server count back to 5 and empties the favourites page.
                Assert.Equal(5, (int)phone.Server.Entry("spelfiches", "f002")["likes"]);
                Assert.Contains("label: You added no games / to your favorites.\n", screens[5]);

                // Without network the like fails, and the heart keeps showing the stored favourites.
                phone.Endpoint = Phone.Offline();
                // Select 3 opens Tikkertje, whose like is still reported although the server
                // cannot be reached.
                screens = Phone.Screens(phone.Run("tap SEARCH", "tap SEARCH", "select 3", "tap icon_heart_empty.png"));

                Assert.Contains("analytics event usage like Tikkertje\n", screens[4]);
                // The heart stays empty and the id is not added to the settings.
                Assert.Contains("toolbar: icon_heart_empty.png\n", screens[4]);
                Assert.DoesNotContain("f001", (string)phone.Setting()["spelfiches_liked_ids"]);
            }
        }

        [Fact]
        public void EveryPageReportsItsScreen()
        {
            using (var phone = new Phone())
            {
                string output = phone.Run("tap INFO", "back", "tap SEARCH", "tap icon_starred.png", "tap icon_help.png", "back", "back", "tap SEARCH", "select 0");

                // The commands visit every listed page; Contains checks only that each page is
                // reported, not their order.
                foreach (var page in new[] { "LoadingPage", "HomePage", "ELBENORPage", "SearchPage", "FavoritesPage", "HelpPage", "SearchResultsPage", "FichePage" })
                {
                    Assert.Contains("analytics screen " + page, output);
                }
            }
        }
    }
}
