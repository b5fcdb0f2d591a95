// Stand-in for SimHub (the host program): its styled message box, shown here as a plain WPF
// message box.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace SimHub.Plugins.Styles
{
    public static class SHMessageBox
    {
        public static Task<DialogResult> Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            switch (System.Windows.MessageBox.Show(text, caption, buttons, icon))
            {
                case MessageBoxResult.OK: return Task.FromResult(DialogResult.OK);
                case MessageBoxResult.Yes: return Task.FromResult(DialogResult.Yes);
                case MessageBoxResult.No: return Task.FromResult(DialogResult.No);
                default: return Task.FromResult(DialogResult.Cancel);
            }
        }
    }
}
