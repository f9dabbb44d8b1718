/*
 * Property keys grouped by application. Each getter builds a new PropertyKey from a format id and
 * a property id on every access.
 */
namespace ValviVan.Core.WindowsPropertySystem
{
    public static class Microsoft
    {
        public static class OneNote
        {
            /// <summary>
            /// The three OneNote keys share one format id and differ only in property id 2, 3 or 4.
            /// </summary>
            public static PropertyKey LinkedNoteUri => new PropertyKey(new global::System.Guid("641064ba-9329-47e6-8f36-5fa81aa461a0"), 4);
            public static PropertyKey PageEditHistory => new PropertyKey(new global::System.Guid("641064ba-9329-47e6-8f36-5fa81aa461a0"), 2);
            public static PropertyKey TaggedNotes => new PropertyKey(new global::System.Guid("641064ba-9329-47e6-8f36-5fa81aa461a0"), 3);
        }

        public static class Visio
        {
            /// <summary>
            /// Both Visio keys share one format id, with property ids 5 and 6.
            /// </summary>
            public static PropertyKey MastersDetails => new PropertyKey(new global::System.Guid("a4790b72-7113-4348-97ea-292bbc1f6770"), 6);
            public static PropertyKey MastersKeywords => new PropertyKey(new global::System.Guid("a4790b72-7113-4348-97ea-292bbc1f6770"), 5);
        }
    }
}
