/*
 * Computes a reflected CRC-64 with a 256-entry lookup table built once when the class initializes;
 * Compute consumes one byte per table step.
 */
namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// CRC-64 with the ISO 3309 polynomial (x^64 + x^4 + x^3 + x + 1), reflected, initial and final value 0.
    /// </summary>
    public static class Crc64Iso
    {
        private const ulong Polynomial = 0xD800000000000000; // reflected 0x000000000000001B
        private static readonly ulong[] _table = CreateTable();

        private static ulong[] CreateTable()
        {
            var table = new ulong[256];
            for (ulong i = 0; i < 256; i++)
            {
                ulong crc = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // A set low bit means the polynomial divides out after the right shift; eight
                    // rounds process one whole byte.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ Polynomial : crc >> 1;
                }
                table[i] = crc;
            }
            return table;
        }

        public static ulong Compute(byte[] data)
        {
            if (data == null)
                throw new System.ArgumentNullException(nameof(data));

            ulong crc = 0;
            foreach (var b in data)
            {
                // The input byte XOR the running value's low byte picks the entry; an empty array
                // returns 0.
                crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
