/*
 * Holds a sortable list of game fiches for binding, with commands for sorting, help, showing a
 * random fiche and reloading liked fiches. Fiches are wrapped as FicheViewModel through the stored
 * _originalFiches sequence. Each change of SortVariable, and each reload of favorites, runs that
 * sequence through SortedFiches and assigns the result to Fiches, which raises a change
 * notification through SetProperty. Reloading reads the liked ids from settings and queries the
 * local data store for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spelfiches.Models;
using Xamarin.Forms;
using System.Threading.Tasks;
using Renlelix;
using Spelfiches.Views;
using Plugin.Settings;

namespace Spelfiches.ViewModels
{
    public class FicheListViewModel : BaseViewModel
    {
        public enum Sorting
        {
            Alfabetisch,
            AlfabetischInverse,
            Leeftijd,
            Terrein,
            Speltype,
            SpeelplaatsAnimatie,
            Likes
        }

        /// <summary>
        /// Has one display label for each of the seven Sorting values.
        /// </summary>
        public static readonly Dictionary<Sorting, string> SortingLabels = new Dictionary<Sorting, string> {
            { Sorting.Alfabetisch, "By name" },
            { Sorting.AlfabetischInverse, "By name (reversed)" },
            { Sorting.Leeftijd, "By target audience age" },
            { Sorting.Terrein, "By suitable terrain" },
            { Sorting.Speltype, "By game type" },
            { Sorting.SpeelplaatsAnimatie, "By playground animation" },
            { Sorting.Likes, "By number of likes" }
        };

        IEnumerable<FicheViewModel> _originalFiches;

        public FicheListViewModel() : this(new List<Fiche>())
        {
        }

        public FicheListViewModel(IEnumerable<Fiche> fiches)
        {
            // Select is deferred, so each enumeration of _originalFiches wraps the fiches in new
            // FicheViewModel objects. After every re-sort, Fiches holds fresh instances.
            _originalFiches = fiches.ToList().Select(f => new FicheViewModel(f));

            // _sortVariable still has its default value, Alfabetisch, so the first list is sorted
            // by name.
            Fiches = SortedFiches(_originalFiches).ToList();
        }

        public const string FichesPropertyName = "Fiches";

        List<FicheViewModel> _fiches = new List<FicheViewModel>();

        public List<FicheViewModel> Fiches
        {
            get { return _fiches; }
            set
            {
                SetProperty(ref _fiches, value, FichesPropertyName);
            }
        }

        public const string SortVariablePropertyName = "SortVariable";

        Sorting _sortVariable;

        public Sorting SortVariable
        {
            get { return _sortVariable; }
            set 
            { 
                SetProperty(ref _sortVariable, value, SortVariablePropertyName);

                // This must come after SetProperty, because SortedFiches reads SortVariable to
                // choose the order.
                Fiches = SortedFiches(_originalFiches).ToList();
            }
        }

        Command showSortCommand;

        public const string ShowSortCommandPropertyName = "ShowSortCommand";

        public Command ShowSortCommand {
            // The command is created on first access and reused after that. Its parameter is cast
            // to Picker, so any other parameter type throws.
            get { return showSortCommand ?? (showSortCommand = new Command(picker => ExecuteShowSortCommand((Picker)picker))); }
        }

        Command showHelpCommand;

        public const string ShowHelpCommandPropertyName = "ShowHelpCommand";

        public Command ShowHelpCommand {
            get { return showHelpCommand ?? (showHelpCommand = new Command(async navigation => await ExecuteShowHelpCommand((INavigation)navigation))); }
        }

        Command reloadFavoritesCommand;

        public const string ReloadFavoritesCommandPropertyName = "ReloadFavoritesCommand";

        public Command ReloadFavoritesCommand
        {
            get { return reloadFavoritesCommand ?? (reloadFavoritesCommand = new Command(async () => await ExecuteReloadFavoritesCommand())); }
        }

        Command showRandomFicheCommand;

        public const string ShowRandomFicheCommandPropertyName = "ShowRandomFicheCommand";

        public Command ShowRandomFicheCommand
        {
            get { return showRandomFicheCommand ?? (showRandomFicheCommand = new Command(async navigation => await ExecuteShowRandomFicheCommand((INavigation)navigation))); }
        }

        public async Task ExecuteShowRandomFicheCommand(INavigation navigation)
        {
            int fichesLength = Fiches.Count;
            // If there is one fiche and it is already shown, the loop below could never find
            // another one. Returning here for zero or one fiche prevents that endless loop.
            if (fichesLength <= 1)
                return;

            var oldFiche = navigation.NavigationStack.Last() as FichePage;

            FicheViewModel currentFiche = null;
            if (oldFiche != null)
                currentFiche = oldFiche.BindingContext as FicheViewModel;

            var random = new Random();
            int newFicheIndex = random.Next(0, fichesLength);
            var newFiche = Fiches[newFicheIndex];

            // Draws again until the chosen fiche differs from the view model of the page on top.
            // With two fiches, each draw has a one-in-two chance of repeating.
            while (newFiche == currentFiche)
            {
                newFicheIndex = random.Next(0, fichesLength);
                newFiche = Fiches[newFicheIndex];
            }

            // The new page is pushed before the old one is removed, so the stack does not grow.
            // For example, [List, A] becomes [List, A, B] and then [List, B].
            await navigation.PushAsync(new FichePage(newFiche, this));
            if (oldFiche != null)
                navigation.RemovePage(oldFiche);
        }

        void ExecuteShowSortCommand(Picker picker)
        {
            picker.Focus();
        }

        async Task ExecuteShowHelpCommand(INavigation navigation)
        {
            await navigation.PushAsync(new HelpPage());
        }

        async Task ExecuteReloadFavoritesCommand()
        {
            var keys = CrossSettings.Current.GetValueOrDefault(FicheViewModel.SETTING_LIKED_FICHES, string.Empty);
            string[] ficheIds = keys.Split(',');

            // This compares the number of split parts minus one with the number of shown fiches.
            // For example, "a,b," splits into three parts, giving 2. When the counts match and
            // every shown fiche is still liked, the list counts as current and no query runs.
            if (ficheIds.Length - 1 == Fiches.Count && Fiches.All(f => f.Liked))
            {
                return;
            }
            // If the query below does not run, this empty list leaves both _originalFiches and
            // Fiches empty.
            IEnumerable<Fiche> favorites = new List<Fiche>();

            if (ficheIds.Length > 0)
            {
                // Finds, in the local data store only, the fiches whose objectId is one of the
                // liked ids.
                var likedFichesQuery = new NKQuery<Fiche>()
                    .UseLocalDataStore()
                    .WhereContainedIn("objectId", ficheIds);
                
                favorites = await likedFichesQuery.FindAsync();
            }

            // This replaces the source list with the favorites. It is then re-sorted by the
            // current SortVariable, so the chosen order is kept after a reload.
            _originalFiches = favorites.ToList().Select(f => new FicheViewModel(f));
            Fiches = SortedFiches(_originalFiches).ToList();
        }

        IEnumerable<FicheViewModel> SortedFiches(IEnumerable<FicheViewModel> fiches)
        {
            switch (SortVariable)
            {
                case Sorting.Alfabetisch:
                    return fiches.OrderBy(c => c.Naam);
                case Sorting.AlfabetischInverse:
                    // OrderBy is stable, so reversing it puts equal names in the reverse of their
                    // input order.
                    return fiches.OrderBy(c => c.Naam).Reverse();
                case Sorting.Leeftijd:
                    return fiches.OrderBy(c => c.SortableLeeftijd);
                case Sorting.Likes:
                    // Likes 3, 7 and 5 sort to 3, 5, 7 and are reversed to 7, 5, 3, with the most
                    // liked first.
                    return fiches.OrderBy(c => c.Likes).Reverse();
                case Sorting.SpeelplaatsAnimatie:
                    return fiches.OrderBy(c => c.SpeelplaatsAnimatie);
                case Sorting.Speltype:
                    return fiches.OrderBy(c => c.Type);
                case Sorting.Terrein:
                    return fiches.OrderBy(c => c.SortableTerrein);
                // Catches values cast to Sorting that are not named in the enum, and sorts them by
                // name.
                default:
                    return fiches.OrderBy(c => c.Naam);
            }
        }
    }
}
