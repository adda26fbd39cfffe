/*
 * Shows a folder picker and returns the chosen path, or null when the user cancels.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace TorleRel
{
    // Folder picker: WPF's own OpenFolderDialog, owned by the window behind ownerHandle.
    public static class ModernFolderDialog
    {
        public static string Pick(string title, IntPtr ownerHandle)
        {
            var d = new OpenFolderDialog { Title = title };
            // FromHwnd gives null for a handle WPF does not own, and then the dialog opens with no
            // owner.
            var owner = HwndSource.FromHwnd(ownerHandle)?.RootVisual as Window;
            bool? ok = owner != null ? d.ShowDialog(owner) : d.ShowDialog();
            return ok == true ? d.FolderName : null;
        }
    }
}
