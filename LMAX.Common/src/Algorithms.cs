/*
 * Binary search over a sorted IList, or a slice of one, using a caller-supplied Comparison. The
 * whole-list overload checks for nulls and passes the full range to the ranged overload. The
 * ranged overload returns either the index of a matching element or the position where the value
 * would be inserted.
 */
using System;
using System.Collections.Generic;

namespace LMAX.Common
{
    public static class Algorithms
    {
        public static int BinarySearch<T> ( IList<T> array, T value, Comparison<T> comparer )
        {
            if ( ReferenceEquals ( null, array ) )
                throw new ArgumentNullException ( "array" );

            if ( ReferenceEquals ( null, comparer ) )
                throw new ArgumentNullException ( "comparer" );

            return BinarySearch<T> ( array, 0, array.Count, value, comparer );
        }

        public static int BinarySearch<T> ( IList<T> array, int index, int length, T value,
                                            Comparison<T> comparer )
        {
            if ( ReferenceEquals ( null, array ) )
                throw new ArgumentNullException ( "array" );

            if ( index < 0 || length < 0 )
            {
                throw new ArgumentOutOfRangeException (
                                                       index < 0 ? "index" : "length" );
            }

            // The slice from index through index + length - 1 must lie inside the list.
            if ( array.Count - index < length )
            {
                throw new ArgumentException ();
            }

            if ( ReferenceEquals ( null, comparer ) )
                throw new ArgumentNullException ( "comparer" );


            int lo = index;
            int hi = index + length - 1;
            while ( lo <= hi )
            {
                // lo + half the gap avoids the int overflow that (lo + hi) / 2 could hit.
                int i = lo + ( ( hi - lo ) >> 1 );
                int order = comparer.Invoke ( array[i], value );

                if ( order == 0 )
                    return i;
                if ( order < 0 )
                {
                    lo = i + 1;
                }
                else
                {
                    hi = i - 1;
                }
            }
            // On a miss, lo is the insertion point as a plain index, not a bitwise complement, so
            // callers must check the element there to tell a hit from a miss. Example: [1, 3, 5]
            // searching 4 gives 2.
            return lo;
        }
    }
}
