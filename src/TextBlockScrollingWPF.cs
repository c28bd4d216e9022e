using System.Windows;
using System.Windows.Controls;

namespace QuanoFen
{
    //The map description box hosted in Form1's MapDescriptionHost: a wrapping text block that scrolls vertically
    public class TextBlockScrollingWPF : UserControl
    {
        public TextBlock description;

        public TextBlockScrollingWPF()
        {
            description = new TextBlock();
            description.TextWrapping = TextWrapping.Wrap;

            ScrollViewer Scroller = new ScrollViewer();
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroller.Content = description;
            Content = Scroller;
        }
    }
}
