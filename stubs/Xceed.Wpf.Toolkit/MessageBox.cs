// Stand-in for Xceed.Wpf.Toolkit from the Extended.Wpf.Toolkit package, which is not served here.
// It holds only the member UpdateAppChecker calls and hands it on to WPF's own message box.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon);
        }
    }
}
