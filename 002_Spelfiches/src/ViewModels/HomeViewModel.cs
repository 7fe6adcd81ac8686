/*
 * Holds the home page's three navigation commands: info, search and a random game. Each command is
 * built on first read and then reused, casts its parameter to INavigation and awaits the matching
 * Execute method, which pushes a new page onto that navigation stack. The random command counts
 * the games in the local store, picks one by index and opens it in a FichePage.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Spelfiches.Helpers;
using Spelfiches.Models;
using Spelfiches.Views;
using Xamarin.Forms;
using Renlelix;

namespace Spelfiches.ViewModels
{
	public class HomeViewModel : BaseViewModel
	{
		public event OnSynchronizationDone OnSynchronizationDone;

		#region Show Info Page command
		Command showInfoPageCommand;
		public const string ShowInfoPageCommandPropertyName = "ShowInfoPageCommand";
		public Command ShowInfoPageCommand
		{
			get
			{
				// The command parameter must be an INavigation; any exception from the cast or the
				// push is caught inside the command and not passed on.
				return showInfoPageCommand ??
				       (showInfoPageCommand = new Command(
					       async navigation =>
					       {
						       try
						       {
							       await ExecuteShowInfoPageCommand((INavigation)navigation);
						       }
						       catch (Exception)
						       {
									
						       }
					       }));
			}
		}

		public async Task ExecuteShowInfoPageCommand(INavigation navigation)
		{
			await navigation.PushAsync(new ELBENORPage());
		}
		#endregion

		#region Show Search Page command
		Command showSearchPageCommand;
		public const string ShowSearchPageCommandPropertyName = "ShowSearchPageCommand";
		public Command ShowSearchPageCommand
		{
			get
			{
				return showSearchPageCommand ??
				       (showSearchPageCommand = new Command(
					       async navigation =>
					       {
						       try
						       {
							       await ExecuteShowSearchPageCommand((INavigation)navigation);
						       }
						       catch (Exception)
						       {

						       }
					       }));
			}
		}

		public async Task ExecuteShowSearchPageCommand(INavigation navigation)
		{
			await navigation.PushAsync(new SearchPage());
		}
		#endregion

		#region Show Random Fiche Page command
		Command showRandomFicheCommand;
		public const string ShowRandomFicheCommandPropertyName = "ShowRandomFicheCommand";
		public Command ShowRandomFicheCommand
		{
			get
			{
				return showRandomFicheCommand ??
				       (showRandomFicheCommand = new Command(
					       async navigation =>
					       {
						       try
						       {
							       await ExecuteShowRandomFicheCommand((INavigation)navigation);
						       }
						       catch (Exception)
						       {

						       }
					       }));
			}
		}

		public async Task ExecuteShowRandomFicheCommand(INavigation navigation)
		{
			var all = new NKQuery<Fiche>().UseLocalDataStore();
			var count = await all.CountAsync();

			// With no stored game nothing is shown.
			if (count > 0)
			{
				var random = new Random();
				// Next excludes its upper bound, so with a count of 5 the index runs from 0 to 4,
				// which is always a valid offset.
				var randomIndex = random.Next(0, count);

				// A fresh query skips randomIndex records and keeps one, so index 3 yields the
				// fourth stored game.
				var result = new NKQuery<Fiche>().UseLocalDataStore().Skip(randomIndex).Limit(1);

				var fiche = await result.FirstAsync();

				await navigation.PushAsync(new FichePage(new FicheViewModel(fiche)));
			}
		}
		#endregion
	}
}
