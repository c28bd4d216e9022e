/*
 * Keeps a message box's text, caption, buttons, icon, default answer and help text together so the
 * same message can be shown many times. Each ShowMessage overload ends in the last one, which puts
 * the help and any extra text below the text, each after a blank line, and returns the user's
 * answer.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace QuanoFen
{
    public class Message
    {
        string Text;
        string Caption;
        MessageBoxButton Buttons;
        MessageBoxImage Icon;
        MessageBoxResult DefaultResult;
        string Help;

        public Message(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult, string help)
        {
            Text = text;
            Caption = caption;
            Buttons = buttons;
            Icon = icon;
            DefaultResult = defaultResult;
            Help = help;
        }

        public MessageBoxResult ShowMessage()
        {
            // A null owner shows the box on the calling thread.
            return ShowMessage(null, "");
        }
        public MessageBoxResult ShowMessage(Form owner)
        {
            return ShowMessage(owner, "");
        }
        //Shows the text with the help and the extra text under it; given an owner, on the owner's UI thread
        public MessageBoxResult ShowMessage(Form owner, string extra)
        {
            string FullText = Text;
            // Null or empty help adds nothing, so no trailing blank lines appear.
            if (!String.IsNullOrEmpty(Help))
                FullText += "\n\n" + Help;
            if (!String.IsNullOrEmpty(extra))
                FullText += "\n\n" + extra;

            Func<MessageBoxResult> Show = () => System.Windows.MessageBox.Show(FullText, Caption, Buttons, Icon, DefaultResult);
            // Off the owner's UI thread, Invoke runs the box on that thread and blocks until it is
            // answered, then hands back its result.
            if (owner != null && owner.InvokeRequired)
                return (MessageBoxResult)owner.Invoke(Show);
            return Show();
        }
    }
}
