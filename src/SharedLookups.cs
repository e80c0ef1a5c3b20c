/*
 * Holds a static string-to-int dictionary shared program-wide, null until assigned.
 */
using System.Collections.Generic;

internal class SharedLookups
{
    internal static Dictionary<string, int> IndexByKey;
}
