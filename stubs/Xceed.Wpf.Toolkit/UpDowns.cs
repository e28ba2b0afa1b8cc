// Stand-in for the Xceed WPF Toolkit's IntegerUpDown and DoubleUpDown (behaviour in
// Primitives/UpDownBase.cs).
using System.Globalization;
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UpDownBase<int>
    {
        static IntegerUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IntegerUpDown), new FrameworkPropertyMetadata(typeof(IntegerUpDown)));
        }

        /// <summary>
        /// Parses with the current culture only; the toolkit's up-downs parse with their
        /// CultureInfo and FormatString properties, which this stub does not have.
        /// </summary>
        protected override bool TryParse(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        protected override int Step(int value, int? increment, int sign)
        {
            return value + sign * (increment ?? 1);
        }
    }

    public class DoubleUpDown : UpDownBase<double>
    {
        static DoubleUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleUpDown), new FrameworkPropertyMetadata(typeof(DoubleUpDown)));
        }

        protected override bool TryParse(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        protected override double Step(double value, double? increment, int sign)
        {
            return value + sign * (increment ?? 1);
        }
    }
}
