/*
 * Pairs a dialog's answer with a flag to apply it to all items.
 */
using System.Windows.Forms;

namespace GalneLor.Common
{
    public class DialogResultObject
    {
        public DialogResult dialogResult;
        public bool applyToAll;
    }
}
