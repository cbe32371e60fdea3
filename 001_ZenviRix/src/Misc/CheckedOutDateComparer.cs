/*
 * Sorts checked-out documents newest first by comparing y's CheckedOut against x's. Null sorts
 * before any document, and the same reference compares equal.
 */
using ZenviRix.Models;
using System.Collections.Generic;

namespace ZenviRix.Misc;

public class CheckedOutDateComparer : IComparer<CheckedOutDocument>
{
    public int Compare(CheckedOutDocument? x, CheckedOutDocument? y)
    {
        if (x == y) return 0;

        if (y == null) return 1;
        if (x == null) return -1;

        return y.CheckedOut.CompareTo(x.CheckedOut);
    }
}
