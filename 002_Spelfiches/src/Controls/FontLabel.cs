/*
 * A Label that carries two extra bindable properties, LineHeight (default -1) and Underline
 * (default false). The wrapper properties only store and read these values through GetValue and
 * SetValue.
 */
using Xamarin.Forms;

namespace Spelfiches.Controls
{
    public class FontLabel : Label
    {
        /// <summary>
        /// OneWay means a binding pushes values from the source into the label but never back.
        /// </summary>
        public static readonly BindableProperty LineHeightProperty = BindableProperty.Create(
            "LineHeight",
            typeof(int),
            typeof(FontLabel),
            -1,
            BindingMode.OneWay);

        public static readonly BindableProperty UnderlineProperty = BindableProperty.Create(
            "Underline",
            typeof(bool),
            typeof(FontLabel),
            false,
            BindingMode.OneWay);

        public FontLabel()
        {
        }

        public int LineHeight
        {
            get { return (int)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        public bool Underline
        {
            get { return (bool)GetValue(UnderlineProperty); }
            set { SetValue(UnderlineProperty, value); }
        }
    }
}
