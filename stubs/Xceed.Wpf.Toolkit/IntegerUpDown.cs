// Stand-in for the Extended WPF Toolkit's up-down controls: a field that holds a whole number.
namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UpDownTextBox<int>
    {
        protected override bool TryParse(string text, out int value)
        {
            return int.TryParse(text, out value);
        }
    }
}
