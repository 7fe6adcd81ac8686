using System;
using Xamarin.Forms;

namespace Spelfiches.Controls
{
	/// <summary>
	/// An Image that reports a click. The platform renderer turns touches into DidBeganTouch,
	/// DidEndTouch and DidClick; the image dims while it is touched.
	/// </summary>
	public class TouchableImage : Image
	{
		public event EventHandler OnClick;

		public void DidBeganTouch(object sender, EventArgs e)
		{
			Opacity = 0.5;
		}

		public void DidEndTouch(object sender, EventArgs e)
		{
			Opacity = 1;
		}

		public void DidClick(object sender, EventArgs e)
		{
			if (OnClick != null)
			{
				OnClick(this, EventArgs.Empty);
			}
		}
	}
}
