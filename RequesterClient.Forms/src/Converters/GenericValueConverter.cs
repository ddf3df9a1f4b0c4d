using System;
using System.Globalization;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// Typed base of the value converters. Values that are not of the source type convert from
    /// default(TSource); ConvertBack is one-way unless a converter overrides it.
    /// </summary>
    public abstract class GenericValueConverter<TSource, TTarget> : IValueConverter
    {
        public abstract TTarget Convert(TSource value, object parameter, CultureInfo culture);

        public virtual TSource ConvertBack(TTarget value, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value is TSource source ? source : default, parameter, culture);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertBack(value is TTarget target ? target : default, parameter, culture);
        }
    }
}
