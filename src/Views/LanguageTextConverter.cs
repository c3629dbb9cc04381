using System;
using System.Globalization;
using System.Windows.Data;

namespace RecoilOptimizer.Views
{
    /// <summary>
    /// Texto bilingüe de la ventana para los botones sin etiqueta en el view model:
    /// ConverterParameter = "texto ES|texto EN", valor = CurrentLanguage ("ES" / "EN").
    /// </summary>
    public sealed class LanguageTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parts = (parameter as string ?? string.Empty).Split('|');
            return value as string == "EN" && parts.Length > 1 ? parts[1] : parts[0];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
