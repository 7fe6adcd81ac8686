/*
 * Defines two option enums and an Entry subclass that adds six bindable properties. Each CLR
 * property keeps no field of its own and only reads or writes its BindableProperty through
 * GetValue and SetValue. Values set in code, by a style or through a binding therefore all land in
 * the same store. The entry does nothing with these values itself; it only holds them.
 */
using Xamarin.Forms;

namespace Spelfiches.Controls
{
    /// <summary>
    /// Two modes; a FontEntry starts at Never until TextFieldViewMode is set.
    /// </summary>
    public enum TextFieldViewMode
    {
        Never,
        WhileEditing
    }

    /// <summary>
    /// Default is also the value a FontEntry starts with.
    /// </summary>
    public enum KeyboardAppearance
    {
        Default,
        Dark
    }

    /// <summary>
    /// An Entry carrying border, tint, alignment and keyboard values for the platform renderer,
    /// which draws the border and loads the font.
    /// </summary>
    public class FontEntry : Entry
    {
        /// <summary>
        /// All six properties bind OneWay by default, so a bound source value flows into the entry,
        /// but a value set on the entry does not flow back to the source unless the binding asks
        /// for another mode.
        /// </summary>
        public static readonly BindableProperty HasBorderProperty = BindableProperty.Create(
            "HasBorder", typeof(bool), typeof(FontEntry), false, BindingMode.OneWay);

        /// <summary>
        /// Color.Default means no colour was chosen, as distinct from any real colour.
        /// </summary>
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(
            "BorderColor", typeof(Color), typeof(FontEntry), Color.Default, BindingMode.OneWay);

        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
            "TintColor", typeof(Color), typeof(FontEntry), Color.Default, BindingMode.OneWay);

        public static readonly BindableProperty XAlignProperty = BindableProperty.Create(
            "XAlign", typeof(TextAlignment), typeof(FontEntry), TextAlignment.Start, BindingMode.OneWay);

        public static readonly BindableProperty TextFieldViewModeProperty = BindableProperty.Create(
            "TextFieldViewMode", typeof(TextFieldViewMode), typeof(FontEntry), TextFieldViewMode.Never, BindingMode.OneWay);

        public static readonly BindableProperty KeyboardAppearanceProperty = BindableProperty.Create(
            "KeyboardAppearance", typeof(KeyboardAppearance), typeof(FontEntry), KeyboardAppearance.Default, BindingMode.OneWay);

        /// <summary>
        /// The casts in these getters hold because each property was created with exactly the type
        /// its wrapper returns.
        /// </summary>
        public bool HasBorder
        {
            get { return (bool)GetValue(HasBorderProperty); }
            set { SetValue(HasBorderProperty, value); }
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }

        public TextAlignment XAlign
        {
            get { return (TextAlignment)GetValue(XAlignProperty); }
            set { SetValue(XAlignProperty, value); }
        }

        public TextFieldViewMode TextFieldViewMode
        {
            get { return (TextFieldViewMode)GetValue(TextFieldViewModeProperty); }
            set { SetValue(TextFieldViewModeProperty, value); }
        }

        public KeyboardAppearance KeyboardAppearance
        {
            get { return (KeyboardAppearance)GetValue(KeyboardAppearanceProperty); }
            set { SetValue(KeyboardAppearanceProperty, value); }
        }
    }
}
