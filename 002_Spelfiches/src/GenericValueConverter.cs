/*
 * Adapts any object-to-object delegate into a one-way Xamarin.Forms value converter. It ignores
 * target type, parameter and culture.
 */
using System;

using Xamarin.Forms;

using System.Globalization;

namespace Spelfiches
{
	public class GenericValueConverter : IValueConverter
    {
        private Func<object, object> _converter;

        public GenericValueConverter(Func<object,object> converter)
        {
            _converter = converter;
        }

        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return _converter(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Because this throws, the converter only works in bindings that never convert back,
            // such as OneWay.
            throw new NotSupportedException();
        }

        #endregion
    }
}
