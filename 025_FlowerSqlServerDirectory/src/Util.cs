namespace Flower.SqlServer.Directory
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Transactions;
    using Flower.Services.Data;

    /// <summary>
    /// Provdes a set of useful static methods.
    /// </summary>
    internal static class Util
    {
        /// <summary>
        /// Convert an identifier from a string to a long value.
        /// </summary>
        /// <param name="id">
        /// The directory entry identifier.
        /// </param>
        /// <returns>
        /// The long numeric equivalent of the string identifier.
        /// </returns>
        public static long IdToLong(string id)
        {
            // The first character is dropped as a prefix, so "x42" gives 42; an empty or null id,
            // or a non-numeric rest, throws.
            return long.Parse(id.Substring(1));
        }

        /// <summary>
        /// Determine whether the number contains a single bit.
        /// </summary>
        /// <param name="value">
        /// The number to test.
        /// </param>
        /// <returns>
        /// True if the parameter contains a single bit set, false otherwise.
        /// </returns>
        public static bool IsSingleBit(int value)
        {
            // Tests each positive power of two; the loop ends when the shift overflows into the
            // sign bit, so the sign bit alone and zero both give false.
            for (int i = 1; i > 0; i <<= 1)
            {
                if (value == i)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get an enumeration of all possible directory entry types.
        /// </summary>
        /// <returns>
        /// The enumeration of directory entry types.
        /// </returns>
        public static IEnumerable<DirectoryEntryTypes> AllDirectoryEntryTypes()
        {
            // All (2047) has its eleven low bits set, so the loop below counts eleven bits.
            int allTypes = (int)DirectoryEntryTypes.All;
            int bitCount = 0;

            do
            {
                bitCount++;
                allTypes >>= 1;
            }
            while (allTypes > 0);

            for (int i = 0; i < bitCount; i++)
            {
                // Yields each single-bit flag from 1 up to 1024, never combined values.
                yield return (DirectoryEntryTypes)(1 << i);
            }
        }
    }
}
