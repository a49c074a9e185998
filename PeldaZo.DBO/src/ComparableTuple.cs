/*
 * Provides a two-item pair that can be sorted and used as a key. CompareTo orders by Item1 and
 * then Item2 with the default comparers, and Equals and GetHashCode agree on item-wise equality.
 * The static Create infers both type arguments from its arguments.
 */
using System;
using System.Collections.Generic;

namespace PeldaZo.DBO
{
    public static class ComparableTuple
    {
        public static ComparableTuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
        {
            return new ComparableTuple<T1, T2>(item1, item2);
        }
    }

    /// <summary>
    /// A pair with value equality, ordered by Item1 and then Item2.
    /// </summary>
    public class ComparableTuple<T1, T2> : IComparable
    {
        public ComparableTuple(T1 item1, T2 item2)
        {
            this.Item1 = item1;
            this.Item2 = item2;
        }

        public T1 Item1 { get; private set; }

        public T2 Item2 { get; private set; }

        public int CompareTo(object obj)
        {
            ComparableTuple<T1, T2> other = obj as ComparableTuple<T1, T2>;
            // A null or an object of another type sorts before this one, because CompareTo returns
            // 1 and so this instance counts as the greater.
            if (other == null)
                return 1;
            int result = Comparer<T1>.Default.Compare(this.Item1, other.Item1);
            if (result == 0)
                result = Comparer<T2>.Default.Compare(this.Item2, other.Item2);
            return result;
        }

        public override bool Equals(object obj)
        {
            ComparableTuple<T1, T2> other = obj as ComparableTuple<T1, T2>;
            return other != null && EqualityComparer<T1>.Default.Equals(this.Item1, other.Item1)
                && EqualityComparer<T2>.Default.Equals(this.Item2, other.Item2);
        }

        public override int GetHashCode()
        {
            // Combines the item hashes as h1*31+h2, so item hashes 2 and 5 give 67 while the
            // swapped pair gives 157.
            return EqualityComparer<T1>.Default.GetHashCode(this.Item1) * 31 + EqualityComparer<T2>.Default.GetHashCode(this.Item2);
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", this.Item1, this.Item2);
        }
    }
}
