using System;
using System.Collections.Generic;
using Flower.Directory.Data;

namespace Flower.SqlServerDirectory
{
    /// <summary>
    /// Helpers for entry identifiers and entry type flags.
    /// </summary>
    internal static class Util
    {
        /// <summary>
        /// Получение значения целочисленного идентификатора из строки в первоначальном виде.
        /// </summary>
        /// <param name="id">
        /// Идентификатор в виде строкового значения.
        /// </param>
        /// <returns>
        /// Целочисленный литерал первоначального типа <see cref="long"/>.
        /// </returns>
        public static long IdToLong(string id)
        {
            // The first character of the identifier is a kind prefix and is skipped; the rest must
            // be a decimal long. For example, "x42" gives 42. A null, empty or non-numeric id
            // throws.
            return Int64.Parse(id.Substring(1));
        }

        /// <summary>
        /// Проверка является ли значение перечисления типа директории введенной степени двойки.
        /// </summary>
        public static bool IsSingleBit(int value)
        {
            // This checks every positive power of two from 1 to 2^30. The loop ends when the shift
            // overflows into the sign bit. Zero and negative values give false.
            var powerBit = 1;
            do
            {
                if (value == powerBit)
                {
                    return true;
                }
                powerBit <<= 1;
            } while (powerBit > 0);
            return false;
        }

        /// <summary>
        /// Получение всех возможных типов объектов директории для перечисления.
        /// </summary>
        public static IEnumerable<DirectoryEntryTypes> AllDirectoryEntryTypes()
        {
            // All (2047) has eleven low bits set, so the loop counts 11 bits. The method yields the
            // flags 1, 2, 4, and so on up to 1024. Adding a new entry type requires widening this
            // mask.
            var allTypes = (int)DirectoryEntryTypes.All;
            var bitsCount = 0;
            do
            {
                ++bitsCount;
                allTypes >>= 1;
            } while (allTypes > 0);
            for (var i = 0; i < bitsCount; i++)
            {
                yield return (DirectoryEntryTypes) (1 << i);
            }
        }
    }
}
