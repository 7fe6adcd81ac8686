using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Renlelix;
using Plugin.Settings;

namespace Spelfiches.ViewModels
{
	public class LoadingViewModel : BaseViewModel
	{
		private const string SETTING_INITIALIZATION_DONE = "spelfiches_initialized";

		public event OnSynchronizationDone OnSynchronizationDone;

		/// <summary>
		/// First start does a blocking-style sync before leaving the splash; later starts leave at
		/// once and sync in the background.
		/// </summary>
		public LoadingViewModel()
		{
			var initializationDone = CrossSettings.Current.GetValueOrDefault<Boolean>(SETTING_INITIALIZATION_DONE, false);

		    if (!initializationDone)
		    {
					Task.Run(async () =>
					{
							App.IsSynchronizing = true;
							// The try awaits the whole sync, so the finally clears
							// IsSynchronizing once the sync has finished.
							try
							{
										await RenlelixKit.SynchronizeAsync().ContinueWith(t =>
						             	{
											// The flag is saved only after the done event, and
											// only for a sync that did not fail, so a crash in a
											// handler or a failed sync leaves the first-start
											// path to run again.
											OnSynchronizationDone(this, EventArgs.Empty);
											if (t.Exception == null)
												CrossSettings.Current.AddOrUpdateValue(SETTING_INITIALIZATION_DONE, true);
						             	});
							}
							catch (Exception)
							{
								Console.WriteLine("Whoops.. something went wrong while synchronizing");
								OnSynchronizationDone(this, EventArgs.Empty);
							}
							finally
							{
								App.IsSynchronizing = false;
							}

					});
		    }
		    else
		    {
					// Short delay keeps the logo visible before moving on.
					Task.Delay(100).ContinueWith(t => OnSynchronizationDone(this, EventArgs.Empty)); // fake a small timeout, to make the logo visible...
					Task.Run(RenlelixKit.SynchronizeAsync);
		    }
		}
	}
}
