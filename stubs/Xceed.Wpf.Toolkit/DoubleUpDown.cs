// Stand-in for the Extended WPF Toolkit's up-down controls: a field that holds a decimal number,
// stepped by Increment with the Up and Down keys and never below Minimum.
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : UpDownTextBox<double>
    {
        private double minimum = double.MinValue;

        public double Increment { get; set; } = 1;

        public double Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                CoerceValue(ValueProperty);
            }
        }

        protected override bool TryParse(string text, out double value)
        {
            return double.TryParse(text, out value);
        }

        protected override double? Coerce(double? value)
        {
            return value < Minimum ? Minimum : value;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? Increment : -Increment);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
