// Stands in for WPF's PresentationCore assembly, which Mono lacks, only so far as to name the WPF type
// that ShellDataObjectFormat's data object helpers test for (System.Windows.DataObject): without it Mono
// cannot load those methods. WPF data objects do not exist here (no member is given).
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public sealed class DataObject
    {
    }
}
