// Stand-in for the Extended WPF Toolkit's up-down controls: a TextBox whose Text and nullable Value are kept in step.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public abstract class UpDownTextBox<T> : TextBox where T : struct
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T?), typeof(UpDownTextBox<T>),
            new FrameworkPropertyMetadata(null, OnValuePropertyChanged, (d, value) => ((UpDownTextBox<T>)d).Coerce((T?)value)));

        // Set while Text or Value is being written from the other, so the two do not feed back.
        private bool syncing;

        /// <summary>
        /// Raised on every change of Value, whether typed by the user or set from code.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged;

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected abstract bool TryParse(string text, out T value);

        protected virtual T? Coerce(T? value)
        {
            return value;
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (UpDownTextBox<T>)d;
            if (!box.syncing)
            {
                box.ShowValue();
            }
            box.ValueChanged?.Invoke(box, new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue));
        }

        private void ShowValue()
        {
            syncing = true;
            Text = Convert.ToString(Value);
            syncing = false;
        }

        /// <summary>
        /// A typed number becomes Value; an empty or unreadable field gives null.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!syncing)
            {
                T typed;
                syncing = true;
                Value = TryParse(Text, out typed) ? typed : (T?)null;
                syncing = false;
            }
        }

        /// <summary>
        /// Shows Value again on leaving the field, so a typed number that was coerced or unreadable
        /// is replaced by what Value holds.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            ShowValue();
        }
    }
}
