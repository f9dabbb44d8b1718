namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// A property of a window (SetProp / EnumPropsEx): its name and its data.
    /// </summary>
    public sealed class WindowProperty
    {
        internal WindowProperty(string name, nint data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public nint Data { get; }

        public override string ToString() => Name + "=" + Data;
    }
}
