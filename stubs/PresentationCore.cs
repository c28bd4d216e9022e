// Stand-in for WPF's PresentationCore, for running QuanoFen under Mono (which has no WPF).
// Holds only the types that QuanoFen.exe references; the hosted WPF control draws nothing.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class UIElement
    {
    }

    public enum TextWrapping
    {
        WrapWithOverflow,
        NoWrap,
        Wrap
    }
}
