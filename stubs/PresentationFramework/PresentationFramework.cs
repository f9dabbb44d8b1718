// Stands in for WPF's PresentationFramework assembly, which Mono lacks, only so far as to name the WPF
// types that WindowsUtilities' signatures carry: Mono matches a call such as ShowModal(Form) against
// every overload of the name, and fails on the ShowModal(Window) one when its parameter type cannot be
// loaded. WPF windows do not run here (no member of them is given).
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class Window
    {
    }
}

namespace System.Windows.Interop
{
    public sealed class WindowInteropHelper
    {
    }
}
