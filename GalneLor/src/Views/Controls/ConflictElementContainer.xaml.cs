using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalneLor.Views.Controls
{
    /// <summary>
    /// Interaction logic for ConflictElementContainer.xaml
    /// </summary>
    public partial class ConflictElementContainer : UserControl
    {
        #region Constructor and Initialization

        /// <summary>
        /// Constructor for ConflictElementContainer.
        /// </summary>
        public ConflictElementContainer()
        {
            InitializeComponent();
            // DataContext is set on the inner grid, not on the control, so the control's own
            // DataContext stays inherited from the parent. That lets a parent bind these
            // properties to its own view model while the inner elements bind to this control's
            // properties.
            this.Root.DataContext = this;
        }

        #endregion

        #region DependencyProperty-Backed CLR Properties

        /// <summary>
        /// Header, ElementName, ElementSizeText and ElementChangeDateText carry preformatted text;
        /// the control does no formatting or comparison of sizes or dates itself.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(ConflictElementContainer), new FrameworkPropertyMetadata());
        /// <summary>
        /// Gets or sets a string that is displayed in the header of this control.
        /// </summary>
        public string Header
        {
            get
            {
                return (string)this.GetValue(HeaderProperty);
            }
            set
            {
                this.SetValue(HeaderProperty, value);
            }
        }

        public static readonly DependencyProperty ElementNameProperty = DependencyProperty.Register("ElementName", typeof(string), typeof(ConflictElementContainer), new FrameworkPropertyMetadata());
        /// <summary>
        /// Gets or sets a string that displays the name of the conflicting element.
        /// </summary>
        public string ElementName
        {
            get
            {
                return (string)this.GetValue(ElementNameProperty);
            }
            set
            {
                this.SetValue(ElementNameProperty, value);
            }
        }

        public static readonly DependencyProperty ElementSizeTextProperty = DependencyProperty.Register("ElementSizeText", typeof(string), typeof(ConflictElementContainer), new FrameworkPropertyMetadata());
        /// <summary>
        /// Gets or sets a string that displays the size of the conflicting element.
        /// </summary>
        public string ElementSizeText
        {
            get
            {
                return (string)this.GetValue(ElementSizeTextProperty);
            }
            set
            {
                this.SetValue(ElementSizeTextProperty, value);
            }
        }

        public static readonly DependencyProperty ElementChangeDateTextProperty = DependencyProperty.Register("ElementChangeDateText", typeof(string), typeof(ConflictElementContainer), new FrameworkPropertyMetadata());
        /// <summary>
        /// Gets or sets a string that displays the date of the conflicting element's last change.
        /// </summary>
        public string ElementChangeDateText
        {
            get
            {
                return (string)this.GetValue(ElementChangeDateTextProperty);
            }
            set
            {
                this.SetValue(ElementChangeDateTextProperty, value);
            }
        }

        /// <summary>
        /// IsElementLarger and IsElementNewer are set from outside, one panel per side of the
        /// conflict. Both default to false, so no icon shows until the caller decides which side
        /// wins.
        /// </summary>
        public static readonly DependencyProperty IsElementLargerProperty = DependencyProperty.Register("IsElementLarger", typeof(bool), typeof(ConflictElementContainer), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Gets or sets a value that causes the "element is larger" icon to be shown.
        /// </summary>
        public bool IsElementLarger
        {
            get
            {
                return (bool)this.GetValue(IsElementLargerProperty);
            }
            set
            {
                this.SetValue(IsElementLargerProperty, value);
            }
        }

        public static readonly DependencyProperty IsElementNewerProperty = DependencyProperty.Register("IsElementNewer", typeof(bool), typeof(ConflictElementContainer), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Gets or sets a value that causes the "element is younger" icon to be shown.
        /// </summary>
        public bool IsElementNewer
        {
            get
            {
                return (bool)this.GetValue(IsElementNewerProperty);
            }
            set
            {
                this.SetValue(IsElementNewerProperty, value);
            }
        }

        /// <summary>
        /// Defaults to false; nothing in this class sets it, so hover highlighting must come from a
        /// listener on ButtonMouseEnter and ButtonMouseLeave.
        /// </summary>
        public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(ConflictElementContainer), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Gets or sets a value that highlights this element.
        /// </summary>
        public bool IsHighlighted
        {
            get
            {
                return (bool)this.GetValue(IsHighlightedProperty);
            }
            set
            {
                this.SetValue(IsHighlightedProperty, value);
            }
        }

        /// <summary>
        /// Only marks the element for display; deleting anything is left to whoever handles
        /// Command.
        /// </summary>
        public static readonly DependencyProperty IsDeletedProperty = DependencyProperty.Register("IsDeleted", typeof(bool), typeof(ConflictElementContainer), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Gets or sets a vlaue that displays that this element has been chosen to be deleted.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                return (bool)this.GetValue(IsDeletedProperty);
            }
            set
            {
                this.SetValue(IsDeletedProperty, value);
            }
        }

        /// <summary>
        /// No default command; with none set the primary button does nothing when clicked.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(ConflictElementContainer), new FrameworkPropertyMetadata());
        /// <summary>
        /// Gets or sets the command that is called when this container's primary button is clicked.
        /// </summary>
        public ICommand Command
        {
            get
            {
                return (ICommand)this.GetValue(CommandProperty);
            }
            set
            {
                this.SetValue(CommandProperty, value);
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Event for mouse movement into the primary button of this container.
        /// </summary>
        public event EventHandler ButtonMouseEnter;

        /// <summary>
        /// Event for mouse movement out of the primary button of this container.
        /// </summary>
        public event EventHandler ButtonMouseLeave;

        #endregion

        #region Event Handlers & Delegates

        /// <summary>
        /// Delegate that is invoked when the mouse enters the primary button.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            // Raised with null event args rather than the mouse args, so listeners learn only
            // which container was entered, through the sender.
            ButtonMouseEnter?.Invoke(this, null);
        }

        /// <summary>
        /// Delegate that is invoked when the mouse leaves the primary button.
        /// </summary>
        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            // Mirrors the enter event, so a listener can undo a highlight once the pointer leaves.
            ButtonMouseLeave?.Invoke(this, null);
        }

        #endregion
    }
}
