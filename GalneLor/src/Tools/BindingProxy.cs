using System.Windows;

namespace GalneLor.Tools
{
    /// <summary>
    /// Freezable subclass that can be placed in resources and carry a DataContext, which lets
    /// elements outside the visual tree, such as context menus, bind to it.
    /// </summary>
    public class BindingProxy : Freezable
    {
        #region Overrides of Freezable

        protected override Freezable CreateInstanceCore()
        {
            // Freezable requires this override to create instances when it is cloned.
            return new BindingProxy();
        }

        #endregion

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Data.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
