// Stand-in for WPF's PresentationFramework, for running QuanoFen under Mono (which has no WPF).
// Holds only the types and members that QuanoFen.exe references. MessageBox.Show hands on to
// Windows Forms' MessageBox, which Mono has, and returns its answer; the controls draw nothing.
using System.Reflection;
using Forms = System.Windows.Forms;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }
    public enum MessageBoxImage { None = 0, Hand = 16, Stop = 16, Error = 16, Question = 32, Exclamation = 48, Warning = 48, Asterisk = 64, Information = 64 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(messageBoxText, caption, button, icon, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            //The default answer is the second button for No (Yes/No, Yes/No/Cancel) and Cancel (OK/Cancel), the third for Cancel (Yes/No/Cancel)
            Forms.MessageBoxDefaultButton DefaultButton = Forms.MessageBoxDefaultButton.Button1;
            if (defaultResult == MessageBoxResult.No || (defaultResult == MessageBoxResult.Cancel && button == MessageBoxButton.OKCancel))
                DefaultButton = Forms.MessageBoxDefaultButton.Button2;
            else if (defaultResult == MessageBoxResult.Cancel)
                DefaultButton = Forms.MessageBoxDefaultButton.Button3;
            return (MessageBoxResult)Forms.MessageBox.Show(messageBoxText, caption, (Forms.MessageBoxButtons)button, (Forms.MessageBoxIcon)icon, DefaultButton);
        }
    }

    public class FrameworkElement : UIElement
    {
    }
}

namespace System.Windows.Controls
{
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }
}
