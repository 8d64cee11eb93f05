/*
 * GroupBox with a HorizontalHeaderAlignment dependency property, Left by default, that styles and
 * templates can bind to when placing the header.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalneLor.Views.Controls.Basic
{
    public class DowGroupBox : GroupBox
    {
        public static readonly DependencyProperty HorizontalHeaderAlignmentProperty = DependencyProperty.Register("HorizontalHeaderAlignment", typeof(HorizontalAlignment), typeof(DowGroupBox), new FrameworkPropertyMetadata(HorizontalAlignment.Left));
        public HorizontalAlignment HorizontalHeaderAlignment
        {
            get { return (HorizontalAlignment)this.GetValue(HorizontalHeaderAlignmentProperty); }
            set { this.SetValue(HorizontalHeaderAlignmentProperty, value); }
        }
    }
}
