/*
 * Wraps one game sheet (Fiche) as bindable properties for Xamarin.Forms pages, copying its fields
 * once in the constructor. It also derives extra values: cached plain and simple-formatted
 * versions of the HTML description, sort keys for ages and terrains, and a liked flag read from a
 * comma-joined id list in app settings. ToggleLikedCommand updates that list, calls a cloud
 * function for the new like count and refetches the sheet. ShowRandomFicheCommand opens a
 * different random sheet from the local store and replaces the current page with it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Spelfiches.Models;
using Renlelix;
using Xamarin.Forms;
using Spelfiches.Views;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using Plugin.Settings;
using static Spelfiches.Helpers.Sounds;

namespace Spelfiches.ViewModels
{
	public class FicheViewModel : BaseViewModel
	{
		public static readonly string SETTING_LIKED_FICHES = "spelfiches_liked_ids";

		Fiche fiche;

		/// <summary>
		/// Leaves fiche null, so Liked and both commands, which read fiche.objectId, need the other
		/// constructor.
		/// </summary>
		public FicheViewModel ()
		{
		}

		public FicheViewModel (Fiche fiche)
		{
			this.fiche = fiche;
			Naam = fiche.Naam;
			Uitleg = fiche.Uitleg;
			Materiaal = fiche.Materiaal;
			// A game without ages, terrains or a type keeps the empty defaults, which the list
			// rows and the sheet read without a null check.
			Leeftijd = fiche.Leeftijd ?? _leeftijd;
			Terrein = fiche.Terrein ?? _terrein;
			Type = fiche.Type ?? _type;
			Likes = fiche.Likes;
			Tekening = fiche.Tekening;
			SpeelplaatsAnimatie = fiche.SpeelplaatsAnimatie;
		}

		public const string NaamPropertyName = "Naam";
		string _naam = string.Empty;
		public string Naam {
			get { return _naam; }
			set { 
				SetProperty (ref _naam, value, NaamPropertyName);
			}
		}

		public const string UitlegPropertyName = "Uitleg";
		string _uitleg = string.Empty;
		public string Uitleg {
			get { return _uitleg; }
			set {
				SetProperty (ref _uitleg, value, UitlegPropertyName);
				// Clearing both caches makes the next read of either derived property re-run the
				// HTML helpers on the new text; the change notices make bound views do that read.
				_uitlegNoFormatting = null;
				_uitlegSimpleFormatting = null;
				OnPropertyChanged (UitlegNoFormattingPropertyName);
				OnPropertyChanged (UitlegSimpleFormattingPropertyName);
			}
		}

		public const string UitlegNoFormattingPropertyName = "DescriptionNoFormatting";
		string _uitlegNoFormatting = null;
		/// <summary>
		/// Computed lazily on first read and kept until Uitleg changes.
		/// </summary>
		public string UitlegNoFormatting {
			get {
				if (_uitlegNoFormatting != null) {
					return _uitlegNoFormatting;
				}

				_uitlegNoFormatting = HtmlRemoval.StripTags (Uitleg);

				return _uitlegNoFormatting;
			}
		}

		public const string UitlegSimpleFormattingPropertyName = "DescriptionSimpleFormatting";
		string _uitlegSimpleFormatting = null;
		public string UitlegSimpleFormatting {
			get {
				if (_uitlegSimpleFormatting != null) {
					return _uitlegSimpleFormatting;
				}

				_uitlegSimpleFormatting = HtmlRemoval.SimpleFormatting (Uitleg);

				return _uitlegSimpleFormatting;
			}
		}

		public const string MateriaalPropertyName = "Material";
		string _materiaal = string.Empty;
		public string Materiaal {
			get { return _materiaal; }
			set { 
				SetProperty (ref _materiaal, value, MateriaalPropertyName);
			}
		}

		public const string LeeftijdPropertyName = "Age";
		string[] _leeftijd = new string[]{ };
		public string[] Leeftijd {
			get { return _leeftijd; }
			set { 
				SetProperty (ref _leeftijd, value, LeeftijdPropertyName);
			}
		}

		public const string SortableLeeftijdPropertyName = "SortableAge";
		/// <summary>
		/// Builds a key of one digit per age entry, each prefixed by a dash. For example {"3-5
		/// jaar", "12-16"} gives "-1-3". An entry matching none of the three ranges adds a bare
		/// "-". An empty array gives "_".
		/// </summary>
		public string SortableLeeftijd {
			get {
				var ret = string.Empty;

				foreach (var l in Leeftijd) {
					var r = string.Empty;

					if (l.Contains ("3-5")) {
						r = "1";
					} else if (l.Contains ("6-11")) {
						r = "2";
					} else if (l.Contains ("12-")) {
						r = "3";
					}

					ret = string.Format ("{0}-{1}", ret, r);
				}

				if (string.IsNullOrEmpty (ret)) {
					ret = "_";
				}

				return ret;
			}
		}

		public const string TerreinPropertyName = "Terrain";
		string[] _terrein = new string[]{ };
		public string[] Terrein {
			get { return _terrein; }
			set { 
				SetProperty (ref _terrein, value, TerreinPropertyName);
			}
		}

		public const string SortableTerreinPropertyName = "SortableTerrain";
		/// <summary>
		/// Joins the terrains with a leading dash before each, so {"bos", "strand"} gives
		/// "-bos-strand". An empty array gives "_".
		/// </summary>
		public string SortableTerrein {
			get {
				var ret = string.Empty;

				foreach (var t in Terrein) {
					ret = string.Format ("{0}-{1}", ret, t);
				}

				if (string.IsNullOrEmpty (ret)) {
					ret = "_";
				}

				return ret;
			}
		}

		public const string TypePropertyName = "Type";
		string _type = string.Empty;
		public string Type {
			get { return _type; }
			set { 
				SetProperty (ref _type, value, TypePropertyName);
			}
		}

		public const string SpeelplaatsAnimatiePropertyName = "PlaygroundAnimation";
		bool _speelplaatsAnimatie;
		public bool SpeelplaatsAnimatie {
			get { return _speelplaatsAnimatie; }
			set { 
				SetProperty (ref _speelplaatsAnimatie, value, SpeelplaatsAnimatiePropertyName);
			}
		}

		public const string LikedPropertyName = "Liked";
		bool? _liked;
		/// <summary>
		/// On first read, looks the sheet's id up in the stored favourites string and caches the
		/// answer. Only this class can set it, which updates the cache and notifies the view.
		/// </summary>
		public bool Liked {
			get {
				if (_liked != null) {
					return _liked.Value;
				}
				var likedFiches = CrossSettings.Current.GetValueOrDefault (SETTING_LIKED_FICHES, string.Empty);
				_liked = likedFiches.Contains (fiche.objectId);

				return _liked.Value;
			}

			private set {
				SetProperty (ref _liked, value, LikedPropertyName);
			}
		}

		public const string LikesPropertyName = "Likes";
		int _likes;
		public int Likes {
			get { return _likes; }
			set { 
				SetProperty (ref _likes, value, LikesPropertyName);
			}
		}

		public const string TekeningPropertyName = "Drawing";
		NKFile _tekening;
		public NKFile Tekening {
			get { return _tekening; }
			set {
				SetProperty (ref _tekening, value, TekeningPropertyName);
			}
		}

		Command toggleLikedCommand;
		public const string ToggleLikedCommandPropertyName = "ToggleLikedCommand";

		public Command ToggleLikedCommand {
			get {
				return toggleLikedCommand ?? (toggleLikedCommand = new Command (async () => {
					await ExecuteToggleLikedCommand();
				})); 
			}
		}

		Command showRandomFicheCommand;
		public const string ShowRandomFicheCommandPropertyName = "ShowRandomFicheCommand";

		public Command ShowRandomFicheCommand {
			get {
				return showRandomFicheCommand ?? (showRandomFicheCommand = new Command (async (navigation) => {
					await ExecuteShowRandomFicheCommand((INavigation)navigation);
				})); 
			}
		}

		/// <summary>
		/// Picks a random sheet other than the current one and opens it in place of the current
		/// page.
		/// </summary>
		public async Task ExecuteShowRandomFicheCommand(INavigation navigation)
		{
			// The flag is static, so one jump at a time runs across all instances. A second tap
			// during a jump is ignored.
			if (isShowingRandomFiche) {
				return;
			}

			isShowingRandomFiche = true;

			var q = new NKQuery<Fiche> ().UseLocalDataStore ();

			int n = await q.CountAsync ();

			// With zero or one sheet there is no other sheet to pick, and the redraw loop below
			// could never end; the flag is cleared so later jumps still run.
			if (n <= 1) {
				isShowingRandomFiche = false;
				return;
			}

			Random rand = new Random();
			int randomIndex = rand.Next (0, n);

			// The random index is used as a skip offset into the local store.
			Fiche randomFiche = await RandomFiche (randomIndex);

			// Draws again until the id differs from the current sheet. With n greater than one,
			// another sheet can always be drawn.
			while(randomFiche.objectId == this.fiche.objectId) 
			{
				randomIndex = rand.Next (0, n);

				randomFiche = await RandomFiche (randomIndex);
			}

			// Remembered before the push so the old page, not the new one, is removed afterwards.
			Page currentPage = navigation.NavigationStack.Last();

			// After the push completes, the previous page is removed on the main thread. Back
			// navigation then skips it, and the flag is cleared for the next jump.
			await navigation.PushAsync (new FichePage (new FicheViewModel (randomFiche), null)).ContinueWith ((t) => {
				Device.BeginInvokeOnMainThread(() => {
					navigation.RemovePage(currentPage);
					isShowingRandomFiche = false;
				});
			});
		}

		static bool isShowingRandomFiche = false;

		/// <summary>
		/// Returns the sheet at the given zero-based position in the local store.
		/// </summary>
		async Task<Fiche> RandomFiche(int offset)
		{
			var q = new NKQuery<Fiche> ().UseLocalDataStore ().Skip (offset).Limit(1);

			return await q.FirstAsync ();
		}

		private async Task ExecuteToggleLikedCommand ()
		{
			try {
				// The current like state comes from the stored list, not from the cached Liked
				// value.
				var likedFiches = CrossSettings.Current.GetValueOrDefault (SETTING_LIKED_FICHES, string.Empty);

				var currentlyLiked = likedFiches.Contains (fiche.objectId);

				// Splitting an empty stored string gives a list holding one empty entry.
				var likedFichesListIds = likedFiches.Split (new Char[] { ',' }).ToList ();

				var action = string.Empty;
				if (currentlyLiked) {
					likedFichesListIds.Remove (fiche.objectId);
					action = "unlike";

                    Player.PlayAsync (Sounds.Error);
				} else {
					likedFichesListIds.Add (fiche.objectId);
					action = "like";

                    Player.PlayAsync (Sounds.Done);
				}

                SharedManager.TrackEvent ("usage", action, Naam);

				// Flips the heart before the cloud call returns.
				Liked = !Liked;

				// The cloud function named by the action returns the new total, which replaces the
				// local count.
				var likes = await NKCloud.InvokeFunctionAsync<int> (action, new Dictionary<string, object> {
					{ "id", fiche.objectId }
				});
				Likes = likes;

				await Task.Run (async () => {
					await fiche.FetchAsync ();
				});

				// The settings are written only after the cloud call and refetch succeed. If
				// either throws, the stored list stays unchanged and the catch below resets the
				// heart from it.
				if (likedFichesListIds.Count > 0) {
					CrossSettings.Current.AddOrUpdateValue (SETTING_LIKED_FICHES, String.Join (",", likedFichesListIds));
				} else {
					CrossSettings.Current.AddOrUpdateValue (SETTING_LIKED_FICHES, string.Empty);
				}

				await Task.Run (() => {
					RenlelixKit.SynchronizeAsync ();
				});

			} catch (Exception) {
				// The like did not go through (offline, for example), so the heart shows again
				// what the stored favourites hold.
				Liked = CrossSettings.Current.GetValueOrDefault (SETTING_LIKED_FICHES, string.Empty).Contains (fiche.objectId);
			}
		}
	}
}
