/*
 * Backs a search screen for game cards (Fiche). The constructor loads the age, location and
 * game-type options and their ids, and puts a catch-all entry at index 0 of each option list. The
 * view binds its pickers to the Selected*Index properties, and each index setter raises a change
 * notice for a derived upper-case label shown in place of the picker. SearchCommand turns the name
 * text, the non-zero indices and the animation choice into filters on a local-store query and
 * pushes a results page. ShowFavoritesCommand builds a results page from the ids stored in
 * settings, and both commands expect the page's INavigation as their parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Settings;
using Spelfiches.Helpers;
using Spelfiches.Models;
using Spelfiches.Views;
using Xamarin.Forms;

namespace Spelfiches.ViewModels
{
	public class SearchViewModel : BaseViewModel
	{
		/// <summary>
		/// Catch-all entries inserted at index 0 of each picker list, so index 0 means no filter on
		/// that field.
		/// </summary>
		const string ALLE_LEEFTIJDEN = "All ages";
		const string ALLE_TERREINEN = "All locations";
		const string ALLE_TYPES = "All game types";
		const string ALLE_ANIMATIE = "I don't care";

		/// <summary>
		/// Labels shown when the matching picker sits at index 0, in place of the catch-all text.
		/// </summary>
		const string ALLE_LEEFTIJDEN_LABEL = "AGE";
		const string ALLE_TERREINEN_LABEL = "LOCATION";
		const string ALLE_TYPES_LABEL = "GAME TYPE";
		const string ALLE_ANIMATIE_LABEL = "PLAYGROUND ANIMATION";

		public SearchViewModel()
		{
			var leeftijden = Renlelix.NKObject.GetPossibleFieldOptionValues<Fiche>("leeftijd").ToList();
			var terreinen = Renlelix.NKObject.GetPossibleFieldOptionValues<Fiche>("terrein").ToList();
			var typen = Renlelix.NKObject.GetPossibleFieldOptionValues<Fiche>("type").ToList();

			// Ids are kept without the catch-all entry, so picker index i maps to id i - 1; this
			// relies on the values and ids coming back in the same order and count.
			leeftijdOptionIds = Renlelix.NKObject.GetPossibleFieldOptionIds<Fiche>("leeftijd").ToList();
			terreinOptionIds = Renlelix.NKObject.GetPossibleFieldOptionIds<Fiche>("terrein").ToList();
			typeOptionIds = Renlelix.NKObject.GetPossibleFieldOptionIds<Fiche>("type").ToList();

			leeftijden.Insert(0, ALLE_LEEFTIJDEN);
			terreinen.Insert(0, ALLE_TERREINEN);
			typen.Insert(0, ALLE_TYPES);

			// Capitalize runs after the insert, so the catch-all entries pass through it too.
			LeeftijdOptions = leeftijden.Select(StringExtensions.Capitalize).ToList();
			TerreinOptions = terreinen.Select(StringExtensions.Capitalize).ToList();
			TypeOptions = typen.Select(StringExtensions.Capitalize).ToList();
		}

		/// <summary>
		/// Read only by ExecuteSearchCommand to turn the selected age index into an option id;
		/// never shown to the user.
		/// </summary>
		List<string> leeftijdOptionIds;
		public List<string> LeeftijdOptions { get; private set; }

		List<string> terreinOptionIds;
		public List<string> TerreinOptions { get; private set; }

		List<string> typeOptionIds;
		public List<string> TypeOptions { get; private set; }

		string _naam = string.Empty;

		public const string NaamPropertyName = "Naam";

		public string Naam
		{
			get
			{
				return _naam;
			}
			set
			{
				SetProperty(ref _naam, value, NaamPropertyName);
			}
		}

		public const string LeeftijdPropertyName = "Leeftijd";

		public string Leeftijd
		{
			get
			{
				// Example: with LeeftijdOptions ["All ages", "Abc"], index 1 yields "ABC", while
				// index 0 or a negative index falls back to the AGE label.
				if (SelectedLeeftijdIndex > 0)
				{
					return LeeftijdOptions[SelectedLeeftijdIndex].ToUpper();
				}
				else
				{
					return ALLE_LEEFTIJDEN_LABEL;
				}
			}
		}

		public const string SelectedLeeftijdIndexPropertyName = "SelectedLeeftijdIndex";

		int _selectedLeeftijdIndex;

		public int SelectedLeeftijdIndex
		{
			get
			{
				return _selectedLeeftijdIndex;
			}
			set
			{
				SetProperty(ref _selectedLeeftijdIndex, value, SelectedLeeftijdIndexPropertyName);
				// Leeftijd has no setter or field of its own, so its binding refreshes only
				// because of this explicit notice.
				OnPropertyChanged(LeeftijdPropertyName);
			}
		}

		public const string TerreinPropertyName = "Terrein";

		public string Terrein
		{
			get
			{
				if (SelectedTerreinIndex > 0)
				{
					return TerreinOptions[SelectedTerreinIndex].ToUpper();
				}
				else
				{
					return ALLE_TERREINEN_LABEL;
				}
			}
		}

		public const string SelectedTerreinIndexPropertyName = "SelectedTerreinIndex";

		int _selectedTerreinIndex;

		public int SelectedTerreinIndex
		{
			get
			{
				return _selectedTerreinIndex;
			}
			set
			{
				SetProperty(ref _selectedTerreinIndex, value, SelectedTerreinIndexPropertyName);
				// Same pattern as the age setter: the label follows the index.
				OnPropertyChanged(TerreinPropertyName);
			}
		}

		public const string TypePropertyName = "Type";

		public string Type
		{
			get
			{
				if (SelectedTypeIndex > 0)
				{
					return TypeOptions[SelectedTypeIndex].ToUpper();
				}
				else
				{
					return ALLE_TYPES_LABEL;
				}
			}
		}

		public const string SelectedTypeIndexPropertyName = "SelectedTypeIndex";

		int _selectedTypeIndex;

		public int SelectedTypeIndex
		{
			get
			{
				return _selectedTypeIndex;
			}
			set
			{
				SetProperty(ref _selectedTypeIndex, value, SelectedTypeIndexPropertyName);
				OnPropertyChanged(TypePropertyName);
			}
		}

		public const string SpeelplaatsAnimatiePropertyName = "SpeelplaatsAnimatie";

		/// <summary>
		/// Null means no filter on playground animation; the value changes only through
		/// SelectedSpeelplaatsAnimatieIndex.
		/// </summary>
		bool? _speelplaatsAnimatie;

		public bool? SpeelplaatsAnimatie
		{
			get
			{
				return _speelplaatsAnimatie;
			}
			set
			{
				SetProperty(ref _speelplaatsAnimatie, value, SpeelplaatsAnimatiePropertyName);
			}
		}

		public const string SpeelplaatsAnimatieTextPropertyName = "SpeelplaatsAnimatieText";

		public string SpeelplaatsAnimatieText
		{
			get
			{
				// Cases 1 and 2 match the true and false states set by the index setter, and any
				// other index shows the default label.
				switch (SelectedSpeelplaatsAnimatieIndex)
				{
					case 1:
						return "IS PLAYGROUND ANIMATION";
					case 2:
						return "NO PLAYGROUND ANIMATION";
					default:
						return ALLE_ANIMATIE_LABEL;
				}
			}
		}

		public const string SelectedSpeelplaatsAnimatieIndexPropertyName = "SelectedSpeelplaatsAnimatieIndex";

		int _selectedSpeelplaatsAnimatieIndex;

		public int SelectedSpeelplaatsAnimatieIndex
		{
			get
			{
				return _selectedSpeelplaatsAnimatieIndex;
			}
			set
			{
				SetProperty(ref _selectedSpeelplaatsAnimatieIndex, value, SelectedSpeelplaatsAnimatieIndexPropertyName);
				// An index outside 0 to 2 leaves SpeelplaatsAnimatie at its previous value, while
				// the text falls back to the default label.
				switch (_selectedSpeelplaatsAnimatieIndex)
				{
					case 0:
						SpeelplaatsAnimatie = null;
						break;
					case 1:
						SpeelplaatsAnimatie = true;
						break;
					case 2:
						SpeelplaatsAnimatie = false;
						break;
				}
				OnPropertyChanged(SpeelplaatsAnimatieTextPropertyName);
			}
		}

		public const string ShowFavoritesCommandPropertyName = "ShowFavoritesCommand";

		Command showFavoritesCommand;

		public Command ShowFavoritesCommand
		{
			get
			{
				// Created on first read and cached; the parameter is cast to INavigation, so
				// binding anything else throws when the command runs.
				return showFavoritesCommand ?? (showFavoritesCommand = new Command(async navigation =>
					await ExecuteShowFavoritesCommand((INavigation)navigation)));
			}
		}

		public const string SearchCommandPropertyName = "SearchCommand";

		Command searchCommand;

		public Command SearchCommand
		{
			get
			{
				return searchCommand ?? (searchCommand = new Command(async navigation =>
					await ExecuteSearchCommand((INavigation)navigation)));
			}
		}

		/// <summary>
		/// Set while a search runs so that repeated taps on SearchCommand are ignored; cleared once
		/// the push to the results page has finished.
		/// </summary>
		bool isSearching;

		async Task ExecuteShowFavoritesCommand(INavigation navigation)
		{
			// The liked ids are stored as one comma-separated string under a key defined by
			// FicheViewModel.
			var fichesIdsStr = CrossSettings.Current.GetValueOrDefault(FicheViewModel.SETTING_LIKED_FICHES, string.Empty);
			var fichesIds = fichesIdsStr.Split(',');
			if (fichesIds.Length > 0)
			{
				// Only the local data store is queried; passing true to ResultsPage marks this as
				// the favorites view, while a search passes false.
				var query = new Renlelix.NKQuery<Fiche>().UseLocalDataStore().WhereContainedIn("objectId", fichesIds);
				var fiches = await query.FindAsync();

				await navigation.PushAsync(new ResultsPage(fiches, true));
			}
			else
			{
				await navigation.PushAsync(new ResultsPage(new List<Fiche>(), true));
			}
		}

		async Task ExecuteSearchCommand(INavigation navigation)
		{
			if(!isSearching)
			{
				isSearching = true;
				var query = new Renlelix.NKQuery<Fiche>().UseLocalDataStore();
				// Filters are chained in this order, each added only when its input is set, so a
				// form left at its defaults queries every local Fiche.
				if(!string.IsNullOrWhiteSpace(Naam))
				{
					query = query.WhereContains("naam", Naam);
				}
				if (SelectedLeeftijdIndex > 0)
				{
					var optionId = leeftijdOptionIds[SelectedLeeftijdIndex - 1];
					query = query.WhereContains("leeftijd", optionId);
				}
				if (SelectedTerreinIndex > 0)
				{
					var optionId = terreinOptionIds[SelectedTerreinIndex - 1];
					query = query.WhereContains("terrein", optionId);
				}
				if (SelectedTypeIndex > 0)
				{
					var optionId = typeOptionIds[SelectedTypeIndex - 1];
					query = query.WhereEqualTo("type", optionId);
				}
				if(SpeelplaatsAnimatie != null)
				{
					query = query.WhereEqualTo("speelplaatsanimatie", SpeelplaatsAnimatie);
				}

				var fiches = await query.FindAsync();
				// ContinueWith runs whether the push succeeded or faulted, so the flag is cleared
				// in both cases.
				await navigation.PushAsync(new ResultsPage(fiches, false))
					.ContinueWith((t) => { isSearching = false; });
			}
		}
	}
}
