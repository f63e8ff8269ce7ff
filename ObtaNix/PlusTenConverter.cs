/*
 * One-way WPF value converter that subtracts a margin from a double, such as a width. The margin
 * is 20 by default, or the system vertical scrollbar width plus 5 when the parameter is a
 * TreeView. As a markup extension it always hands out one shared instance.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;

namespace ObtaNix
{
    public class PlusTenConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var d = 20.0;
            var tw = parameter as TreeView;
            if (tw != null)
            {
                // Expects the TreeView template to be applied, with a Border as its first child
                // and a ScrollViewer inside it. Otherwise GetChild or the casts throw.
                var brd = (Border)VisualTreeHelper.GetChild(tw, 0);
                var scroll = (ScrollViewer) VisualTreeHelper.GetChild(brd, 0);
                d = System.Windows.SystemParameters.VerticalScrollBarWidth + 5;
            }
            // The value must be a boxed double or the cast throws. For example, 300 with no
            // TreeView parameter gives 280.
            return (double)value - d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }

        private static PlusTenConverter _instance;
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new PlusTenConverter());
        }
    }
}
