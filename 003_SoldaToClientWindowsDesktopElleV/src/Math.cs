using System;
using System.Collections.Generic;

namespace SoldaTo.Client.Windows.Desktop.ElleVio {
    /// <summary>
    /// Helper class for performing math calculations
    /// </summary>
    /// <remarks>
    /// Class to ease math operation calculations like the sum of a property of a list of an object.
    /// </remarks>
    public class Math {
        /// <summary>
        /// Sum the given property as a list of an object.
        /// </summary>
        /// <typeparam name="T">The object used for calculating sum.</typeparam>
        /// <param name="source">The list of object.</param>
        /// <param name="projection">Selector that defines the property to sum.</param>
        /// <returns>The total sum of the <see cref="T">ulong</see> value.</returns>
        /// <exception cref="System.ArithmeticException">"Problem summing up the values!"</exception>
        public static ulong Sum<T>(IEnumerable<T> source, Func<T, int> projection) {
            // Each value must fit in a uint: a negative value fails the checked cast with
            // OverflowException. The ulong total itself is added unchecked. Example: values 3, 4
            // and 10 give 17.
            bool nonEmpty = false;
            unchecked {
                ulong sum = 0;
                foreach (var element in source) {
                    nonEmpty = true;
                    int v = projection(element);

                    sum += checked((uint)v);
                }

                // An empty source is treated as an error, not as a total of zero.
                if (!nonEmpty) {
                    throw new ArithmeticException("Problem summing up the values!");
                }

                return sum;
            }
        }
    }
}
