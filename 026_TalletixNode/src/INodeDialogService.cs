/*
 * Declares a confirmation for applying a setup bundle, given an owner window and preview text.
 */
using System.Windows;
using Forms = System.Windows.Forms;

namespace Talletix.Node
{
    public interface INodeDialogService
    {
        bool ConfirmApplySetupBundle(Window owner, string previewText);
    }
}
