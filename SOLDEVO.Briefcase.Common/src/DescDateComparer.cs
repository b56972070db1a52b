/*
 * Compares dates in reverse, so sorting with it puts the latest dates first.
 */
using System;
using System.Collections.Generic;

namespace SOLDEVO.Briefcase.Common
{
    internal class DescDateComparer : IComparer<DateTime>
    {
        public int Compare(DateTime x, DateTime y)
        {
            return y.CompareTo(x);
        }
    }
}
