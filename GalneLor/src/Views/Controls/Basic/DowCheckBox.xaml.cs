/*
 * CheckBox with an extra bool dependency property, IsBoxRight, false by default, for styles and
 * templates to bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalneLor.Views.Controls.Basic
{
    public class DowCheckBox : CheckBox
    {
        public static readonly DependencyProperty IsBoxRightProperty = DependencyProperty.Register("IsBoxRight", typeof(bool), typeof(DowCheckBox), new FrameworkPropertyMetadata(false));

        public bool IsBoxRight
        {
            get { return (bool)GetValue(IsBoxRightProperty); }
            set { SetValue(IsBoxRightProperty, value); }
        }
    }
}
