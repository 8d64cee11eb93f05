// Stand-in for the SharpShell library, which is not served: the base classes of Explorer shell
// extensions that the extensions (007, 008, 012) derive from, with only the members they use.
// Explorer reaches an extension through COM; here the public methods below take Explorer's part.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SharpShell.Interop
{
    /// <summary>
    /// Attributes of the file Explorer asks about, as in the Win32 API.
    /// </summary>
    [System.Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_NORMAL = 0x80
    }
}

namespace SharpShell.SharpContextMenu
{
    /// <summary>
    /// A context menu extension: Explorer hands it the selected paths, shows the menu only when
    /// CanShowMenu allows it and takes the items from CreateMenu.
    /// </summary>
    public abstract class SharpContextMenu
    {
        public IEnumerable<string> SelectedItemPaths { get; private set; } = Enumerable.Empty<string>();

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        /// <summary>
        /// Explorer's request for the menu of a selection: null where the extension shows none.
        /// </summary>
        public ContextMenuStrip QueryContextMenu(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths.ToList();
            return CanShowMenu() ? CreateMenu() : null;
        }
    }
}

namespace SharpShell.SharpIconOverlayHandler
{
    /// <summary>
    /// An icon overlay: Explorer asks it for each shown item whether its icon is drawn.
    /// </summary>
    public abstract class SharpIconOverlayHandler
    {
        protected abstract int GetPriority();

        protected abstract bool CanShowOverlay(string path, Interop.FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        /// <summary>
        /// Explorer's question for one item: the icon to draw on it, or null.
        /// </summary>
        public Icon IsMemberOf(string path, Interop.FILE_ATTRIBUTE attributes)
        {
            return CanShowOverlay(path, attributes) ? GetOverlayIcon() : null;
        }

        /// <summary>
        /// Explorer's ordering of overlays that apply to the same item.
        /// </summary>
        public int Priority => GetPriority();
    }
}
