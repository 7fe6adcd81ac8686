// Starts Spelfiches on the stand-in phone, doing MainActivity's part, and shows its pages as the
// Android renderers would. Reads one command a line from standard input and, once the app has
// settled, prints the screen. Commands: screen, tap WORD, type TEXT, choose N, select N,
// pull down, pull up, shake, back. End of input ends it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ModernHttpClient;
using Spelfiches;
using Spelfiches.Controls;
using Xamarin.Forms;

namespace Spelfiches.Example
{
    public static class Program
    {
        /// <summary>
        /// Settle returns only after this long passes without CPU use, a page change, queued
        /// main-thread work or a pending request.
        /// </summary>
        static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(700);

        static App app;
        /// <summary>
        /// shown is the page that last received Appearing, so Settle can pair it with Disappearing
        /// when the screen changes.
        /// </summary>
        static Page shown;
        /// <summary>
        /// Set by PickerOpened when a tap focuses a picker, and consumed by the next "choose".
        /// </summary>
        static Picker openPicker;

        public static void Main(string[] args)
        {
            // MainActivity.OnCreate: version, screen size, Forms, then the app.
            App.Version = "1.0.1";
            App.ScreenSize = new Size(360, 640);
            // 1080 pixels over 360 units wide, and 1920 over 640 high, give a scale of 3 pixels
            // per unit.
            App.ScreenWidthInPixels = 1080;
            App.ScreenHeightInPixels = 1920;
            AndroidDevice.PlatformServices.Init();
            app = new App();
            app.SendStart();

            // Settling before the first print lets the start page appear and finish its startup
            // work.
            Settle();
            PrintScreen();

            string line;
            // ReadLine gives null at the end of input, which ends the loop and the program.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // Each command is echoed so that every screen in the transcript follows the
                // command that led to it.
                Console.WriteLine("> " + line);
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    // A failing command prints its message and the loop goes on; the screen is
                    // still settled and printed.
                    Console.WriteLine("error " + e.Message);
                }
                Settle();
                PrintScreen();
            }
        }

        static void Run(string line)
        {
            string command = line.Split(' ')[0];
            // "tap Nieuw spel" gives command "tap" and argument "Nieuw spel". A lone "screen" has
            // no space, so its argument is empty.
            string argument = line.Length > command.Length ? line.Substring(command.Length + 1).Trim() : string.Empty;
            // The page is taken before the command runs, so every command acts on the screen
            // printed last.
            Page page = Screen();
            switch (command)
            {
                case "screen":
                    break;
                case "tap":
                    Tap(page, argument);
                    break;
                case "type":
                    // The first text field in layout order gets the text. First throws when there
                    // is none, and Main prints that as an error.
                    Views(page).OfType<Entry>().First().Text = argument;
                    break;
                case "choose":
                    // N is a zero-based index into the list that PickerOpened printed. Without an
                    // earlier tap that opened a picker, openPicker is null and the command ends in
                    // the error line.
                    openPicker.SelectedIndex = int.Parse(argument);
                    // Cleared so that each "choose" needs a fresh tap on a picker.
                    openPicker = null;
                    break;
                case "select":
                    var list = Views(page).OfType<ListView>().First();
                    // N indexes the first list's items from zero, and ElementAt throws past the
                    // end.
                    var item = list.ItemsSource.Cast<object>().ElementAt(int.Parse(argument));
                    if (list is ScrollableListView)
                        ((ScrollableListView)list).NotifyItemSelected(item);
                    else
                        list.SelectedItem = item;
                    break;
                case "pull":
                    // What NavigatableScrollViewRenderer does on a phone: only the sheet on screen
                    // (the page's own binding context) can be pulled, and only towards a game that
                    // exists.
                    var sheet = Views(page).OfType<NavigatableScrollView>().First(v => v.BindingContext == page.BindingContext);
                    // Any argument other than "down" or "up" does nothing.
                    if (argument == "down" && sheet.HasNextPage)
                        sheet.DidPullAtBottom();
                    else if (argument == "up" && sheet.HasPreviousPage)
                        sheet.DidPullAtTop();
                    break;
                case "shake":
                    // What MainActivity.HearShake passes on.
                    app.UserDidShake();
                    break;
                case "back":
                    // The back button: the top page handles it, or the top modal page goes.
                    Page top = app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
                    // The modal page is popped only when the top page does not handle the button.
                    // The pop is not awaited; the Settle that follows runs the rest of it.
                    if (!top.SendBackButtonPressed() && app.MainPage.Navigation.ModalStack.Count > 0)
                        app.MainPage.Navigation.PopModalAsync();
                    break;
                default:
                    Console.WriteLine("unknown command " + command);
                    break;
            }
        }

        static void Tap(Page page, string word)
        {
            // Hidden pickers are hooked too, since one may become visible and be focused by the
            // tap below.
            foreach (var picker in Views(page, true).OfType<Picker>())
            {
                // The handler is removed before it is added, so repeated taps do not stack
                // handlers and print a picker's items more than once.
                picker.FocusChangeRequested -= PickerOpened;
                picker.FocusChangeRequested += PickerOpened;
            }

            // Toolbar items are tried first, by text or icon file name, so they win over views
            // carrying the same word.
            var toolbarItem = page.ToolbarItems.FirstOrDefault(t => Matches(t.Text, word) || Matches(FileName(t.IconImageSource), word));
            if (toolbarItem != null)
            {
                ((IMenuItemController)toolbarItem).Activate();
                return;
            }
            // The first matching view in layout order takes the tap.
            foreach (var view in Views(page))
            {
                if (view is Button && Matches(((Button)view).Text, word))
                {
                    ((IButtonController)view).SendClicked();
                    return;
                }
                if (view is Image && Matches(FileName(((Image)view).Source), word))
                {
                    // As TouchableImageRenderer turns a touch down and up into these calls.
                    var image = view as TouchableImage;
                    // An image that matches but is not a TouchableImage takes the tap with no
                    // effect and no "nothing to tap" message.
                    if (image != null)
                    {
                        image.DidBeganTouch(image, EventArgs.Empty);
                        image.DidEndTouch(image, EventArgs.Empty);
                        image.DidClick(image, EventArgs.Empty);
                    }
                    return;
                }
            }
            Console.WriteLine("nothing to tap: " + word);
        }

        static void PickerOpened(object sender, VisualElement.FocusRequestArgs args)
        {
            openPicker = (Picker)sender;
            // Setting Result to true reports the focus as granted, as a renderer would after
            // opening the picker.
            args.Result = true;
            Console.WriteLine("picker:");
            for (int i = 0; i < openPicker.Items.Count; i++)
            {
                Console.WriteLine("  " + i + " " + openPicker.Items[i]);
            }
        }

        static bool Matches(string text, string word)
        {
            // The whole trimmed text must match, ignoring case, so "start" matches " Start " but
            // not "Start game", and a null text never matches.
            return text != null && string.Equals(text.Trim(), word, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The page on screen: the top of the modal stack, then of the navigation stacks.
        /// </summary>
        static Page Screen()
        {
            Page page = app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
            while (page is NavigationPage)
            {
                // Nested navigation pages are unwrapped until a page that is not a NavigationPage
                // remains.
                page = ((NavigationPage)page).CurrentPage;
            }
            return page;
        }

        /// <summary>
        /// Runs the main thread's work until, for a while, nothing is queued, no request is under
        /// way and the app is not busy on another thread, giving pages Appearing and Disappearing
        /// as they come and go.
        /// </summary>
        static void Settle()
        {
            var quiet = Stopwatch.StartNew();
            // The process's total CPU time covers every thread, so work running off the main
            // thread also keeps Settle waiting.
            var cpu = Environment.CpuUsage.TotalTime;
            while (quiet.Elapsed < QuietTime)
            {
                var used = Environment.CpuUsage.TotalTime;
                // More than 5 ms of CPU between passes, each of which waits about 20 ms, counts as
                // activity.
                if (used - cpu > TimeSpan.FromMilliseconds(5))
                {
                    quiet.Restart();
                }
                cpu = used;
                if (Screen() != shown)
                {
                    // The old page gets Disappearing before the new one gets Appearing, the order
                    // in which the pages are replaced on screen.
                    if (shown != null)
                        shown.SendDisappearing();
                    shown = Screen();
                    shown.SendAppearing();
                    quiet.Restart();
                }
                // The quiet period starts over when RunNext reports that it ran work, or when HTTP
                // requests are still pending.
                if (AndroidDevice.PlatformServices.RunNext(TimeSpan.FromMilliseconds(20)) || NativeMessageHandler.Pending > 0)
                {
                    quiet.Restart();
                }
            }
        }

        static void PrintScreen()
        {
            Page page = Screen();
            Console.WriteLine("screen: " + page.Title);
            foreach (var item in page.ToolbarItems)
            {
                // A toolbar item without text is shown by its icon's file name.
                Console.WriteLine("toolbar: " + (item.Text ?? FileName(item.IconImageSource)));
            }
            foreach (var view in Views(page))
            {
                if (view is Label)
                    Console.WriteLine("label: " + OneLine(LabelText((Label)view)));
                else if (view is Button)
                    Console.WriteLine("button: " + ((Button)view).Text);
                else if (view is Entry)
                    Console.WriteLine("text field: " + (string.IsNullOrEmpty(((Entry)view).Text) ? "(" + ((Entry)view).Placeholder + ")" : ((Entry)view).Text));
                else if (view is Image)
                    Console.WriteLine("image: " + FileName(((Image)view).Source));
                else if (view is ListView)
                    PrintRows((ListView)view);
            }
            Console.WriteLine("--");
        }

        static void PrintRows(ListView list)
        {
            int row = 0;
            foreach (Cell cell in list.TemplatedItems)
            {
                // The row text is read by reflection from Name and Uitleg on the cell's own type.
                // A cell without them prints empty parts, as in "row 0:  | ".
                var name = cell.GetType().GetProperty("Name");
                var uitleg = cell.GetType().GetProperty("Uitleg");
                Console.WriteLine("row " + row++ + ": " + name?.GetValue(cell) + " | " + OneLine((string)uitleg?.GetValue(cell)));
            }
        }

        /// <summary>
        /// The visible views of a page in layout order; a list's header comes before its rows.
        /// </summary>
        static IEnumerable<View> Views(Page page, bool hidden = false)
        {
            var content = page as ContentPage;
            // A page that is not a ContentPage, or has no content, has no views.
            return content == null || content.Content == null ? Enumerable.Empty<View>() : Views(content.Content, hidden);
        }

        static IEnumerable<View> Views(View view, bool hidden)
        {
            // Unless hidden is set, an invisible view hides its whole subtree.
            if (!view.IsVisible && !hidden)
                yield break;
            // A list is yielded after its header's views, so the header prints before the rows.
            if (!(view is ListView))
                yield return view;
            IEnumerable<View> children = Enumerable.Empty<View>();
            if (view is Layout<View>)
                children = ((Layout<View>)view).Children;
            else if (view is ContentView && ((ContentView)view).Content != null)
                children = new[] { ((ContentView)view).Content };
            else if (view is ScrollView && ((ScrollView)view).Content != null)
                children = new[] { ((ScrollView)view).Content };
            else if (view is ListView && ((ListView)view).Header is View)
                children = new[] { (View)((ListView)view).Header };
            // The children are copied first, so the walk goes on even if the layout changes while
            // the caller acts on a view.
            foreach (var child in children.ToList())
                foreach (var descendant in Views(child, hidden))
                    yield return descendant;
            if (view is ListView)
                yield return view;
        }

        static string LabelText(Label label)
        {
            if (label.FormattedText != null)
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
            return label.Text;
        }

        static string OneLine(string text)
        {
            // "\r\n" becomes " / ", so a multi-line text prints on one output line.
            return text == null ? string.Empty : text.Replace("\r", string.Empty).Replace("\n", " / ");
        }

        static string FileName(ImageSource source)
        {
            if (source is FileImageSource)
                return ((FileImageSource)source).File;
            // Only the last segment of the URI's path is kept, for example "logo.png".
            if (source is UriImageSource)
                return Path.GetFileName(((UriImageSource)source).Uri.AbsolutePath);
            // Other sources give null, which prints as an empty name.
            return null;
        }
    }
}
