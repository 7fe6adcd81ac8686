#region Headers

using System;

using Xamarin.Forms;

#if __ANDROID__
using Android.Graphics;
#endif

#endregion

namespace Spelfiches.Helpers
{
	/// <summary>
	/// Palette colours given as 0xRRGGBB ints and converted implicitly to ColorHelper. Each colour
	/// has a darker variant.
	/// </summary>
	public static class Colors
	{
		#region Static Fields

        public static readonly ColorHelper Red = 0xeb1c63;
        public static readonly ColorHelper DarkRed = 0xda1960;

        public static readonly ColorHelper Blue = 0x5677fc;
        public static readonly ColorHelper DarkBlue = 0x4f6cf0;

        public static readonly ColorHelper Orange = 0xff5916;
        public static readonly ColorHelper DarkOrange = 0xeb4e10;

        public static readonly ColorHelper Purple = 0x9f00b4;
        public static readonly ColorHelper DarkPurple = 0x8c009e;

        public static readonly ColorHelper Green = 0x87c739;
        public static readonly ColorHelper DarkGreen = 0x79b730;

		#endregion
	}

	public struct ColorHelper
	{
		#region Public Fields

		public double R;

		public double G;

		public double B;

		#endregion

		#region Public Methods and Operators

		public static ColorHelper FromHex(int hex)
		{
			// Extracts one 8-bit channel. For Red (0xeb1c63), offset 16 gives 235, offset 8 gives
			// 28 and offset 0 gives 99.
			Func<int, int> IntFromHex = offset => (hex >> offset) & 0xFF;

			// Channels are stored as fractions from 0 to 1. Any bits above the low 24 are ignored.
			return new ColorHelper()
			{
				R = IntFromHex(16) / 255d,
				G = IntFromHex(8) / 255d,
				B = IntFromHex(0) / 255d
			};
		}

		public static implicit operator ColorHelper (int hex)
		{
			return FromHex(hex);
		}

		public Xamarin.Forms.Color ToFormsColor()
		{
			return Xamarin.Forms.Color.FromRgb (
				(int)(255d * this.R),
				(int)(255d * this.G),
				(int)(255d * this.B)
			);
		}

#if __ANDROID__
		public global::Android.Graphics.Color ToAndroidColor()
		{
			return global::Android.Graphics.Color.Rgb (
				(int)(255d * this.R),
				(int)(255d * this.G),
				(int)(255d * this.B)
			);
		}

		/// <summary>
		/// Lets a ColorHelper be passed where an Android Color is expected. Color.Rgb always gives
		/// full opacity.
		/// </summary>
		public static implicit operator global::Android.Graphics.Color (ColorHelper color)
		{
			return color.ToAndroidColor();
		}
#endif

		#endregion
	}
}
