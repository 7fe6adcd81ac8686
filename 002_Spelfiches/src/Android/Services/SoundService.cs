/*
 * Plays a short bundled sound on Android by mapping a known wav file name to its raw resource and
 * starting a MediaPlayer on a background task. The returned task completes once playback has been
 * started, not when the sound ends; each player disposes itself on completion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Media;
using Spelfiches.Helpers;
using Spelfiches.Interfaces;
using Xamarin.Forms;
using Spelfiches.Android.Services;

[assembly: Dependency(typeof(SoundService))]
namespace Spelfiches.Android.Services
{
	/// <summary>
	/// Sound service for android
	/// </summary>
	public class SoundService : ISoundService
	{
		/// <summary>
		/// Lookup from the wav file names callers pass to the generated raw resource ids; names
		/// must match exactly, including the extension.
		/// </summary>
		private static readonly Dictionary<string, int> FileToIDMap = new Dictionary<string, int>
		{
			{ "Birdy_Button1.wav", Resource.Raw.Birdy_Button1 },
			{ "Birdy_Button2.wav", Resource.Raw.Birdy_Button2 },
			{ "Birdy_Button3.wav", Resource.Raw.Birdy_Button3 },
			{ "Birdy_Done2.wav", Resource.Raw.Birdy_Done2 },
			{ "Birdy_Error1.wav", Resource.Raw.Birdy_Error1 },
			{ "Birdy_Notification1.wav", Resource.Raw.Birdy_Notification1 },
			{ "Birdy_Notification2.wav", Resource.Raw.Birdy_Notification2 },
			{ "Birdy_Notification3.wav", Resource.Raw.Birdy_Notification3 },
			{ "Birdy_Notification4.wav", Resource.Raw.Birdy_Notification4 },
			{ "Birdy_Notification5.wav", Resource.Raw.Birdy_Notification5 },
			{ "Birdy_Notification6.wav", Resource.Raw.Birdy_Notification6 },
		};

		public SoundService()
		{
		}

		public Task PlayAsync(string filename)
		{
			return Task.Run (() => {
				
				int resId = 0;

				// A null or unknown file name leaves resId at 0, so nothing plays and no error is
				// raised.
				if (filename != null)
					FileToIDMap.TryGetValue(filename, out resId);

				if (resId > 0)
				{
					MediaPlayer player = MediaPlayer.Create(global::Android.App.Application.Context, resId);
					player.Start();

					// Each call creates its own player, so overlapping sounds can play at once and
					// each one is freed when its sound finishes.
					player.Completion += (object sender, EventArgs e) => {
						player.Dispose();
					};
				}
			});
		}
	}
}
