/*
 * Builds a fixed-width dialog window whose height follows its content, without showing it; the
 * caller shows it, and the window cannot be resized or appear in the taskbar.
 */
using System.Windows;
using System.Windows.Media;

namespace TorleRel
{
    // A plain dark modal dialog window holding the given content, centred on its owner.
    public static class BravevanDialogChrome
    {
        public static Window Make(string title, double width, object content, Window owner)
        {
            // SizeToContent.Height keeps the given width and lets the content set the height.
            return new Window
            {
                Title = title, Width = width, SizeToContent = SizeToContent.Height,
                Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x17)),
                Foreground = Brushes.White, Content = content
            };
        }
    }
}
