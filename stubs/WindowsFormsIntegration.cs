// Stand-in for WPF's WindowsFormsIntegration, for running QuanoFen under Mono (which has no WPF).
// ElementHost is a plain Windows Forms control that keeps its WPF child and draws nothing of it.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Forms.Integration
{
    public class ElementHost : Control
    {
        public UIElement Child { get; set; }
    }
}
