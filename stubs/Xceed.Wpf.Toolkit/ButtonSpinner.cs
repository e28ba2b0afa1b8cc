// Stand-in for the Xceed WPF Toolkit's Spinner and ButtonSpinner: a content control with up/down
// buttons that raises Spin with the direction pressed.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinEventArgs(RoutedEvent routedEvent, SpinDirection direction)
            : base(routedEvent)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; private set; }
    }

    public abstract class Spinner : ContentControl
    {
        public static readonly RoutedEvent SpinEvent = EventManager.RegisterRoutedEvent("Spin", RoutingStrategy.Bubble, typeof(EventHandler<SpinEventArgs>), typeof(Spinner));

        public event EventHandler<SpinEventArgs> Spin
        {
            add { AddHandler(SpinEvent, value); }
            remove { RemoveHandler(SpinEvent, value); }
        }

        protected void OnSpin(SpinDirection direction)
        {
            RaiseEvent(new SpinEventArgs(SpinEvent, direction));
        }
    }

    public class ButtonSpinner : Spinner
    {
        public static readonly DependencyProperty ShowButtonSpinnerProperty = DependencyProperty.Register("ShowButtonSpinner", typeof(bool), typeof(ButtonSpinner), new PropertyMetadata(true));

        static ButtonSpinner()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ButtonSpinner), new FrameworkPropertyMetadata(typeof(ButtonSpinner)));
        }

        public bool ShowButtonSpinner
        {
            get { return (bool)GetValue(ShowButtonSpinnerProperty); }
            set { SetValue(ShowButtonSpinnerProperty, value); }
        }

        /// <summary>
        /// Spin is raised here only by clicks on the two template buttons; the toolkit's
        /// ButtonSpinner also spins on the Up and Down keys and the mouse wheel.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ButtonBase increase = GetTemplateChild("PART_IncreaseButton") as ButtonBase;
            ButtonBase decrease = GetTemplateChild("PART_DecreaseButton") as ButtonBase;
            if (increase != null)
                increase.Click += (s, e) => { e.Handled = true; OnSpin(SpinDirection.Increase); };
            if (decrease != null)
                decrease.Click += (s, e) => { e.Handled = true; OnSpin(SpinDirection.Decrease); };
        }
    }
}
