/*
 * Holds a list of native window handles collected as one result.
 */
using System;
using System.Collections.Generic;

public struct EnumerateWindowsResults
{
    public List<IntPtr> WindowHandles;
}
