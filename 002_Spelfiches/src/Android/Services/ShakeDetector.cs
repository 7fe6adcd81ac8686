/*
 * Detects a shake from accelerometer readings and reports it to an IListener. Start registers this
 * object at the fastest sensor rate. Each reading is classed as accelerating or not and added with
 * its timestamp to SampleQueue, a linked list trimmed to about half a second. When the queue spans
 * at least a quarter second and about three quarters of its samples are accelerating, the queue is
 * emptied and HearShake is called. Released Sample objects are reused through SamplePool instead
 * of being allocated anew.
 */
#region //  HEADERS

using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Hardware;
using Java.Lang;

#endregion

namespace SpelFiches.Android.Services
{
	public class ShakeDetector : Java.Lang.Object, global::Android.Hardware.ISensorEventListener
	{
		#region Constants

		private const int
			ACCELERATION_THRESHOLD = 13;

		#endregion

		#region Properties and Fields

		private readonly IListener listener;
		private SensorManager sensorManager;
		private global::Android.Hardware.Sensor accelerometer;
		
		private readonly SampleQueue queue = new SampleQueue ();

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="ShakeDetector" /> class.
		/// </summary>
		/// <param name="listener">Listener.</param>
		public ShakeDetector (IListener listener)
		{
			this.listener = listener;
		}

		#region Public Methods and Operators

		public virtual bool Start (SensorManager sensorManager)
		{
			// Calling Start again while already running returns true without registering a second
			// time.
			if (accelerometer != null) {
				return true;
			}
			accelerometer = sensorManager.GetDefaultSensor (SensorType.Accelerometer);
			if (accelerometer != null) {
				this.sensorManager = sensorManager;
				sensorManager.RegisterListener (this, accelerometer, SensorDelay.Fastest);
			}
			// False when the device has no accelerometer; the detector then stays stopped.
			return accelerometer != null;
		}

		public virtual void Stop ()
		{
			if (accelerometer != null) {
				sensorManager.UnregisterListener (this, accelerometer);
				sensorManager = null;
				accelerometer = null;
			}
		}

		#endregion

		#region ISensorEventListener implementation

		public virtual void OnSensorChanged (SensorEvent @event)
		{
			bool accelerating = IsAccelerating (@event);
			long timestamp = @event.Timestamp;
			queue.Add (timestamp, accelerating);
			if (queue.IsShaking ()) {
				// Clearing after a hit stops the same burst of samples from triggering again; the
				// next shake needs a fresh quarter second of readings.
				queue.Clear ();
				listener.HearShake ();
			}
		}

		#endregion

		#region Methods

		private bool IsAccelerating (SensorEvent @event)
		{
			float ax = @event.Values [0];
			float ay = @event.Values [1];
			float az = @event.Values [2];

			// Comparing squared magnitudes avoids a square root. Gravity alone (about 9.8) never
			// counts as accelerating.
			double magnitudeSquared = (ax * ax + ay * ay + az * az);

			// The threshold squared is 169: a reading of (0, 0, 13.5) gives 182.25 and counts,
			// while (3, 4, 9) gives 106 and does not.
			return magnitudeSquared > ACCELERATION_THRESHOLD * ACCELERATION_THRESHOLD;
		}

		public virtual void OnAccuracyChanged (global::Android.Hardware.Sensor sensor, SensorStatus status)
		{
		}

		#endregion

		#region Nested Types

		internal class SampleQueue
		{
			/// <summary>
			/// SensorEvent timestamps are in nanoseconds, so this window is 0.5 s and the one below
			/// is 0.25 s.
			/// </summary>
			private const long
				MAX_WINDOW_SIZE = 500000000L;

			private const long
				MIN_WINDOW_SIZE = 250000000L;

			private const int
				MIN_QUEUE_SIZE = 4;

			private readonly SamplePool pool = new SamplePool ();

			private Sample oldest;
			private Sample newest;
			private int sampleCount;
			private int acceleratingCount;

			internal virtual void Add (long timestamp, bool accelerating)
			{
				// Samples more than half a second older than the new one are dropped first.
				Purge (timestamp - MAX_WINDOW_SIZE);

				Sample sample = pool.Acquire ();
				sample.timestamp = timestamp;
				sample.accelerating = accelerating;
				sample.next = null;
				if (newest != null) {
					newest.next = sample;
				}
				newest = sample;
				if (oldest == null) {
					oldest = sample;
				}

				sampleCount++;
				if (accelerating) {
					acceleratingCount++;
				}
			}

			internal virtual void Clear ()
			{
				while (oldest != null) {
					Sample sample = oldest;
					oldest = sample.next;
					pool.Release (sample);
				}
				newest = null;
				sampleCount = 0;
				acceleratingCount = 0;
			}

			// Purges samples until either the sample queue is below the min size
			// or the samples that are left are all within the max window.
			internal virtual void Purge (long cutoff)
			{
				// A positive cutoff - oldest.timestamp means the oldest sample is older than the
				// cutoff. The count check stops the loop once three samples remain, so a slow
				// sensor still leaves a window to judge.
				while (sampleCount >= MIN_QUEUE_SIZE && oldest != null && cutoff - oldest.timestamp > 0) {
					Sample sample = oldest;
					if (sample.accelerating) {
						acceleratingCount--;
					}
					sampleCount--;

					oldest = sample.next;
					if (oldest == null) {
						newest = null;
					}
					pool.Release (sample);
				}
			}

			internal virtual IList<Sample> AsList ()
			{
				IList<Sample> samples = new List<Sample> ();
				for (Sample s = oldest; s != null; s = s.next) {
					samples.Add (s);
				}
				return samples;
			}

			internal virtual bool IsShaking ()
			{
				// (n >> 1) + (n >> 2) is roughly three quarters of n: with 8 samples it needs 4 +
				// 2 = 6 accelerating, and with 5 it needs 2 + 1 = 3.
				return newest != null && oldest != null && newest.timestamp - oldest.timestamp >= MIN_WINDOW_SIZE
				       && acceleratingCount >= (sampleCount >> 1) + (sampleCount >> 2);
			}
		}

		internal class Sample
		{
			internal long timestamp;
			internal bool accelerating;
			internal Sample next;
		}

		/// <summary>
		/// Free list of Sample objects chained through next. Release pushes onto head and Acquire
		/// pops from it, allocating only when the list is empty.
		/// </summary>
		internal class SamplePool
		{
			private Sample head;

			internal virtual Sample Acquire ()
			{
				Sample acquired = head;
				if (acquired == null) {
					acquired = new Sample ();
				} else {
					head = acquired.next;
				}
				return acquired;
			}

			internal virtual void Release (Sample sample)
			{
				sample.next = head;
				head = sample;
			}
		}

		public interface IListener
		{
			void HearShake();
		}

		#endregion
	}
}
