/*
 * Sorts pairs by ordinal comparison of identifier followed by upper-cased name, so Identifier "A"
 * with Name "x" or "X" compares equal.
 */
using System;

namespace Torvirix.CDAValidation.Entity
{
    public class NameIdentifierPair : IComparable
    {
        public string Identifier { get; set; }
        public string Name { get; set; }

        public int CompareTo(object obj)
        {
            NameIdentifierPair q = (NameIdentifierPair) obj;

            return String.CompareOrdinal(Identifier + Name.ToUpper(), q.Identifier + q.Name.ToUpper());
        }
    }
}
