/*
 * An integer spin box whose up and down buttons step Value by Increment. Each property is a
 * dependency property, and its CLR setter goes through SetValueDp so that PropertyChanged is
 * raised as well. The up button clamps only to Maximum and the down button clamps only to Minimum.
 * A null bound means that side has no limit.
 */
#region

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace GalneLor.Views.Controls
{
    /// <summary>
    /// Interaktionslogik für NumericUpDown.xaml
    /// </summary>
    public partial class NumericUpDown : UserControl, INotifyPropertyChanged
    {
        #region CTor

        /// <summary>
        /// Initializes a new instance of the <see cref="NumericUpDown" /> class.
        /// </summary>
        public NumericUpDown()
        {
            InitializeComponent();
            // Bindings inside Root resolve against this control's own properties, while the
            // control itself keeps whatever DataContext it inherits.
            Root.DataContext = this;
        }

        #endregion CTor

        #region Implementation of INotifyPropertyChanged

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the change event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void OnChanged([CallerMemberName] string propertyName = "")
        {
            // The event is null when nothing has subscribed, so raising it without this check
            // would throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Abhängigkeitseigenschaften VALUE

        public int Value
        {
            get { return (int) GetValue(ValueProperty); }
            set { SetValueDp(ValueProperty, value); }
        }

        /// <summary>
        /// Bindings and styles write the dependency property directly and skip the CLR setter, so
        /// no PropertyChanged is raised in that case.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof (int),
            typeof (NumericUpDown), new FrameworkPropertyMetadata(0));

        #endregion

        #region Abhängigkeitseigenschaften INCREMENT

        public int Increment
        {
            get { return (int) GetValue(IncrementProperty); }
            set { SetValueDp(IncrementProperty, value); }
        }

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment",
            typeof (int), typeof (NumericUpDown), new FrameworkPropertyMetadata(1));

        #endregion

        #region Abhängigkeitseigenschaften MAXIMUM

        public int? Maximum
        {
            get { return (int?) GetValue(MaximumProperty); }
            set { SetValueDp(MaximumProperty, value); }
        }

        /// <summary>
        /// A null Maximum, which is the default, leaves the up button unbounded.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum",
            typeof (int?), typeof (NumericUpDown), new FrameworkPropertyMetadata(null));

        #endregion

        #region Abhängigkeitseigenschaften MINIMUM

        public int? Minimum
        {
            get { return (int?) GetValue(MinimumProperty); }
            set { SetValueDp(MinimumProperty, value); }
        }

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum",
            typeof (int?), typeof (NumericUpDown), new FrameworkPropertyMetadata(null));

        #endregion

        /// <summary>
        /// Sets the dependency property and then raises PropertyChanged. CallerMemberName supplies
        /// the calling property's name, for example "Value" when called from the Value setter.
        /// </summary>
        public void SetValueDp(DependencyProperty dp, object value, [CallerMemberName] string propertyName = null)
        {
            SetValue(dp, value);
            OnChanged(propertyName);
        }

        private void Button_Up_Click(object sender, RoutedEventArgs e)
        {
            var val = Value + Increment;

            // For example, with Value 8, Increment 5 and Maximum 10, the sum 13 is clamped to 10.
            if (Maximum != null && val > Maximum)
            {
                val = Maximum.Value;
            }

            Value = val;
        }

        private void Button_Down_Click(object sender, RoutedEventArgs e)
        {
            var val = Value - Increment;

            // For example, with Value 2, Increment 5 and Minimum 0, the result -3 becomes 0. With
            // a null Minimum it stays -3.
            if (Minimum != null && val < Minimum)
            {
                val = Minimum.Value;
            }

            Value = val;
        }
    }
}
