/*
 * Shows a Yes/No question box over the owner window with the bundle preview, and returns true only
 * when the user picks Yes.
 */
using System.Windows;

namespace Talletix.Node;

public sealed class NodeDialogService : INodeDialogService
{
    public bool ConfirmApplySetupBundle(Window owner, string previewText)
    {
        var result = MessageBox.Show(
            owner,
            "Apply this setup bundle?\n\n" + previewText,
            "Apply Setup Bundle",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }
}
