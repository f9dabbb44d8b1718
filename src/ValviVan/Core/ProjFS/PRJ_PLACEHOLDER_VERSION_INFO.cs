using System.Runtime.InteropServices;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// PRJ_PLACEHOLDER_VERSION_INFO
    /// </summary>
    public struct PRJ_PLACEHOLDER_VERSION_INFO
    {
        /// <summary>
        /// PRJ_PLACEHOLDER_ID_LENGTH
        /// </summary>
        public const int PRJ_PLACEHOLDER_ID_LENGTH = 128;

        /// <summary>
        /// ProviderID
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PRJ_PLACEHOLDER_ID_LENGTH)]
        public byte[] ProviderID;

        /// <summary>
        /// ContentID
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PRJ_PLACEHOLDER_ID_LENGTH)]
        public byte[] ContentID;

        /// <summary>
        /// A missing array and an array of only zero bytes are both treated as null.
        /// </summary>
        static bool IsNull(byte[] bytes)
        {
            if (bytes == null)
                return true;

            for (var i = 0; i < bytes.Length; i++)
                if (bytes[i] != 0)
                    return false;

            return true;
        }

        /// <summary>
        /// Returns a <see cref="string"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="string"/> that represents this instance.</returns>
        public override string ToString()
        {
            // Content ID comes first, then provider ID, joined by a dot.
            var content = Conversions.ToHexa(ContentID);
            var provider = Conversions.ToHexa(ProviderID);

            return content + "." + provider;
        }
    }
}
