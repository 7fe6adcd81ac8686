/*
 * Drives the example app's search: name and picker filters over the games in the local store, the
 * seven sort orders of the results, and shakes that clear the filters or open a random result.
 * Rows extracts the game names from a results screen in their printed order, so list asserts check
 * both which games match and how they are sorted.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Spelfiches.Tests
{
    public class SearchTests
    {
        static string[] Rows(string screen)
        {
            // Each row prints as "row N: name | ...", and the name is everything before the first
            // bar; Multiline lets ^ match at the start of each line.
            return Regex.Matches(screen, @"^row \d+: ([^|]*) \|", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void FiltersQueryTheLocalStoreAndAShakeEmptiesThem()
        {
            using (var phone = new Phone())
            {
                // Screen n follows command n: [3] is the name search for "kker", [8] the age
                // search, [12] age plus location, [20] every picker set and [22] the shake.
                var screens = Phone.Screens(phone.Run(
                    "tap SEARCH", "type kker", "tap SEARCH", "back",
                    "type ", "tap AGE", "choose 5", "tap SEARCH", "back",
                    "tap LOCATION", "choose 4", "tap SEARCH", "back",
                    "tap INSIDE", "choose 0", "tap GAME TYPE", "choose 1", "tap PLAYGROUND ANIMATION", "choose 2", "tap SEARCH", "back",
                    "shake"));

                // The name filter matches part of a name, so "kker" finds only Tikkertje.
                Assert.Equal(new[] { "Tikkertje" }, Rows(screens[3]));
                // Typing an empty name clears the name filter, and the age picker lists All ages
                // as choice 0.
                Assert.Contains("picker:\n  0 All ages\n", screens[6]);
                // After a choice, the button shows the chosen value in capitals.
                Assert.Contains("button: VOOR TIENERS\n", screens[7]);
                Assert.Equal(new[] { "Kennismakingsbal", "Stoelendans", "Vlaggenroof" }, Rows(screens[8]));
                // A second filter narrows the three age results to two.
                Assert.Equal(new[] { "Kennismakingsbal", "Stoelendans" }, Rows(screens[12]));
                // The location button is tapped by its new label INSIDE, and choice 0 sets it back
                // to LOCATION.
                Assert.Contains("button: LOCATION\n", screens[15]);
                Assert.Contains("We found no games matching your search criteria.", screens[20]);
                Assert.Contains("button: NO PLAYGROUND ANIMATION\n", screens[21]);

                // The shake resets every filter: the name field shows its placeholder and each
                // button shows its plain label.
                Assert.Contains("text field: (NAME)\nbutton: AGE\nbutton: LOCATION\nbutton: GAME TYPE\nbutton: PLAYGROUND ANIMATION\n", screens[22]);
            }
        }

        [Fact]
        public void ResultsCountTheGamesSortSevenWaysAndHelp()
        {
            using (var phone = new Phone())
            {
                // The sort choices are picked from 6 down to 0, two screens each, so results
                // appear at screens 4, 6, up to 16, with choice 0, by name, last.
                var commands = new[] { "tap SEARCH", "tap SEARCH" }
                    .Concat(Enumerable.Range(0, 7).Reverse().SelectMany(i => new[] { "tap icon_sort.png", "choose " + i }))
                    .Concat(new[] { "tap icon_help.png", "back", "select 1" });
                var screens = Phone.Screens(phone.Run(commands.ToArray()));

                Assert.Contains("label: We found 7 games matching your search criteria.\n", screens[2]);
                Assert.Equal(new[] { "Vlaggenroof", "Schattenjacht", "Tikkertje", "Wie ben ik?", "Stoelendans", "Zakdoek leggen", "Kennismakingsbal" }, Rows(screens[4]));
                Assert.Equal(new[] { "Stoelendans", "Wie ben ik?", "Kennismakingsbal" }, Rows(screens[6]).Take(3));
                Assert.Equal("Tikkertje", Rows(screens[8])[0]);
                Assert.Equal("Vlaggenroof", Rows(screens[10])[0]);
                Assert.Equal("Kennismakingsbal", Rows(screens[12])[0]);
                Assert.Equal("Kennismakingsbal", Rows(screens[14]).Last());
                // Sorting by name gives alphabetical order.
                Assert.Equal(new[] { "Kennismakingsbal", "Schattenjacht", "Stoelendans", "Tikkertje", "Vlaggenroof", "Wie ben ik?", "Zakdoek leggen" }, Rows(screens[16]));
                Assert.Contains("analytics event usage change_sorting By name\n", screens[16]);

                // [17] is the help page and [18] the results after back; select 1 then opens the
                // second game of the by-name list.
                Assert.Contains("screen: Help\n", screens[17]);
                Assert.Contains("label: SCHATTENJACHT\n", screens[19]);
            }
        }

        [Fact]
        public void AShakeOnTheResultsOpensARandomGameOfTheList()
        {
            using (var phone = new Phone())
            {
                // Age choice 5 leaves three games, and the shake must open one of them with a
                // sound and a report.
                var screens = Phone.Screens(phone.Run("tap SEARCH", "tap AGE", "choose 5", "tap SEARCH", "shake"));

                Assert.Contains("sound Birdy_Notification", screens[5]);
                Assert.Contains("analytics event usage shake_motion\n", screens[5]);
                Assert.Matches("label: (KENNISMAKINGSBAL|STOELENDANS|VLAGGENROOF)\n", screens[5]);
            }
        }
    }
}
