/*
 * ScrollViewer that takes the mouse wheel only while its vertical scrollbar exists, is visible and
 * is enabled; otherwise the event stays unhandled and bubbles to an enclosing element.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GalneLor.Views.Controls.Basic
{
    public class DowScrollViewer : ScrollViewer
    {
        private ScrollBar verticalScrollbar;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            verticalScrollbar = GetTemplateChild("PART_VerticalScrollBar") as ScrollBar;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (verticalScrollbar != null && verticalScrollbar.Visibility == System.Windows.Visibility.Visible && verticalScrollbar.IsEnabled)
                base.OnMouseWheel(e);
        }
    }
}
