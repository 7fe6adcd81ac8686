using Xamarin.Forms;

namespace Spelfiches.Controls
{
    /// <summary>
    /// A Button whose FontFamily names a font file that the platform renderer loads.
    /// </summary>
    public class FontButton : Button
    {
        public FontButton()
        {
        }
    }
}
