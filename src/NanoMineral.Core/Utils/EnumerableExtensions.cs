/*
 * Finds the smallest and the largest of a sequence of doubles.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The least and the greatest value, in one pass.
        /// </summary>
        public static (double min, double max) MinMax(this IEnumerable<double> values)
        {
            // An empty sequence returns (+∞, −∞). Any NaN value makes both results NaN, because
            // Math.Min and Math.Max return NaN when either argument is NaN.
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;
            foreach (var value in values)
            {
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }

            return (min, max);
        }
    }
}
