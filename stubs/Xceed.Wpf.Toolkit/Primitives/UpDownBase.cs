// Stand-in for the Xceed WPF Toolkit's UpDownBase, the shared base of IntegerUpDown and
// DoubleUpDown: a text box with spinner buttons. Every change of Value raises ValueChanged, also
// when code or XAML sets it. Typing and the buttons keep the value within Minimum..Maximum (a null
// bound is no bound) and step by Increment (1 when null); a value set by code is kept as set.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit.Primitives
{
    public abstract class UpDownBase<T> : Control where T : struct, IComparable<T>, IFormattable
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T?), typeof(UpDownBase<T>), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(T?), typeof(UpDownBase<T>));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(T?), typeof(UpDownBase<T>));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(T?), typeof(UpDownBase<T>));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(T?), typeof(UpDownBase<T>));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(UpDownBase<T>), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));
        public static readonly DependencyProperty ShowButtonSpinnerProperty = DependencyProperty.Register("ShowButtonSpinner", typeof(bool), typeof(UpDownBase<T>), new PropertyMetadata(true));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        // Set while Text and Value are copied into each other, so neither copies back.
        private bool syncing;
        private TextBox textBox;
        private Spinner spinner;

        static UpDownBase()
        {
            FocusableProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(false));
            IsTabStopProperty.OverrideMetadata(typeof(UpDownBase<T>), new FrameworkPropertyMetadata(false));
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public T? DefaultValue
        {
            get { return (T?)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }

        public T? Minimum
        {
            get { return (T?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public T? Maximum
        {
            get { return (T?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public T? Increment
        {
            get { return (T?)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool ShowButtonSpinner
        {
            get { return (bool)GetValue(ShowButtonSpinnerProperty); }
            set { SetValue(ShowButtonSpinnerProperty, value); }
        }

        protected abstract bool TryParse(string text, out T value);

        // value plus (or, for a negative sign, minus) the increment; a null increment steps by 1.
        protected abstract T Step(T value, T? increment, int sign);

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            textBox = GetTemplateChild("PART_TextBox") as TextBox;
            spinner = GetTemplateChild("PART_Spinner") as Spinner;
            if (textBox != null)
                textBox.LostFocus += TextBox_LostFocus;
            if (spinner != null)
                spinner.Spin += Spinner_Spin;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> upDown = (UpDownBase<T>)d;
            if (!upDown.syncing)
                upDown.ShowValue();
            upDown.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        // Typed text sets Value as soon as it parses; an empty or unparsable text leaves Value as
        // it is.
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> upDown = (UpDownBase<T>)d;
            T parsed;
            if (upDown.syncing || !upDown.TryParse((string)e.NewValue, out parsed))
                return;
            upDown.syncing = true;
            try
            {
                upDown.Value = upDown.Clamp(parsed);
            }
            finally
            {
                upDown.syncing = false;
            }
        }

        private void ShowValue()
        {
            syncing = true;
            try
            {
                Text = Value.HasValue ? Value.Value.ToString(null, CultureInfo.CurrentCulture) : "";
            }
            finally
            {
                syncing = false;
            }
        }

        private T Clamp(T value)
        {
            if (Maximum.HasValue && value.CompareTo(Maximum.Value) > 0)
                value = Maximum.Value;
            if (Minimum.HasValue && value.CompareTo(Minimum.Value) < 0)
                value = Minimum.Value;
            return value;
        }

        // Leaving the box shows the value that typing left, e.g. after clamping.
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ShowValue();
        }

        private void Spinner_Spin(object sender, SpinEventArgs e)
        {
            e.Handled = true;
            // The buttons take no focus, so the box takes it: leaving it later (LostFocus) commits
            // the value.
            if (textBox != null)
                textBox.Focus();
            T current = Value ?? DefaultValue ?? default(T);
            Value = Clamp(Step(current, Increment, e.Direction == SpinDirection.Increase ? 1 : -1));
        }
    }
}
