using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Marks a property whose value is browsed with the named editor (a <see cref="ShellBrowsableType"/> name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ShellBrowsableAttribute : Attribute
    {
        public ShellBrowsableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
