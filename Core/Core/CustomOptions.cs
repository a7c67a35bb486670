/*
 * Bit flags that combine with bitwise OR; None means no option is set.
 */
using System;

namespace Core.Core
{
    [Flags]
    public enum CustomOptions
    {
        None = 0x0,
        Pja = 0x1,
        Edu = 0x2,
        BJC = 0x4,
        HDLS = 0x20000000,
        Dev = 0x40000000,
    }
}
