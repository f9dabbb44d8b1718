/*
 * Supplies Windows property keys under their canonical names, to pass to
 * PropertySystem.GetPropertyDescription, TryGetPathProperty and the other calls that take a
 * PropertyKey. Each getter builds a new PropertyKey from a format guid and a property id on every
 * access; nothing is cached or shared between calls. Keys of one property set share a guid and
 * differ only in their id. The nested classes mirror the middle segment of the canonical name, so
 * System.PropList.FullDetails is named as it is written.
 */
namespace ValviVan.Core.WindowsPropertySystem
{
    /// <summary>
    /// Keys of the Windows SDK's System.* properties (propkey.h). Inside this namespace the name
    /// System means this class, so code here writes global::System.
    /// </summary>
    public static class System
    {
        /// <summary>
        /// Eight keys in this class share this guid and differ only in their ids; a wrong digit in
        /// either part gives another key, which a description lookup may then not find.
        /// </summary>
        public static PropertyKey DateAccessed => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 16);
        public static PropertyKey DateCreated => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 15);
        public static PropertyKey DateModified => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 14);
        public static PropertyKey FileAttributes => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 13);
        public static PropertyKey FileExtension => new PropertyKey(new global::System.Guid("e4f10a3c-49e6-405d-8288-a23bd4eeaa6c"), 100);
        public static PropertyKey FileName => new PropertyKey(new global::System.Guid("41cf5ae0-f75a-4806-bd87-59c7d9248eb9"), 100);
        public static PropertyKey FilePlaceholderStatus => new PropertyKey(new global::System.Guid("b2f9b9d6-fec4-4dd5-94d7-8957488c807b"), 2);
        /// <summary>
        /// Shares its guid with the LayoutPattern and PropList keys below; only the id tells them
        /// apart.
        /// </summary>
        public static PropertyKey InfoTipText => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 17);
        public static PropertyKey ItemNameDisplay => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 10);
        public static PropertyKey ItemNameDisplayWithoutExtension => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 24);
        /// <summary>
        /// Five keys in this class share this guid, each with its own id.
        /// </summary>
        public static PropertyKey ItemType => new PropertyKey(new global::System.Guid("28636aa6-953d-11d2-b5d6-00c04fd918d0"), 11);
        public static PropertyKey ItemTypeText => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 4);
        public static PropertyKey Kind => new PropertyKey(new global::System.Guid("1e3ee840-bc2b-476c-8237-2acd1a839b22"), 3);
        public static PropertyKey ParsingName => new PropertyKey(new global::System.Guid("28636aa6-953d-11d2-b5d6-00c04fd918d0"), 24);
        public static PropertyKey ParsingPath => new PropertyKey(new global::System.Guid("28636aa6-953d-11d2-b5d6-00c04fd918d0"), 30);
        public static PropertyKey PerceivedType => new PropertyKey(new global::System.Guid("28636aa6-953d-11d2-b5d6-00c04fd918d0"), 9);
        public static PropertyKey SFGAOFlags => new PropertyKey(new global::System.Guid("28636aa6-953d-11d2-b5d6-00c04fd918d0"), 25);
        public static PropertyKey Size => new PropertyKey(new global::System.Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 12);
        public static PropertyKey SyncTransferStatus => new PropertyKey(new global::System.Guid("fceff153-e839-4cf3-a9e7-ea22832094b8"), 103);
        public static PropertyKey Title => new PropertyKey(new global::System.Guid("f29f85e0-4ff9-1068-ab91-08002b27b3d9"), 2);

        public static class LayoutPattern
        {
            /// <summary>
            /// Same guid and last name as PropList.ContentViewModeForBrowse but id 500 against 13,
            /// so the two are distinct keys and can't replace each other.
            /// </summary>
            public static PropertyKey ContentViewModeForBrowse => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 500);
        }

        public static class PropList
        {
            /// <summary>
            /// Keys of this class all use the InfoTipText guid, with ids 2, 4, 6, 8, 10 and 13.
            /// </summary>
            public static PropertyKey ContentViewModeForBrowse => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 13);
            public static PropertyKey FileOperationPrompt => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 10);
            public static PropertyKey FullDetails => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 2);
            public static PropertyKey InfoTip => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 4);
            public static PropertyKey PreviewDetails => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 8);
            public static PropertyKey PreviewTitle => new PropertyKey(new global::System.Guid("c9944a21-a406-48fe-8225-aec7e24c211b"), 6);
        }
    }
}
