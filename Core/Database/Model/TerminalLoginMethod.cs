/*
 * Terminal login methods numbered 1 to 3, with matching bit flags for simple login.
 */
using System;

namespace Core.Database.Model
{
    public enum TerminalLoginMethod
    {
        Simple = 1,
        CardPin = 2,
        CardPass = 3
    }

    [Flags]
    public enum TerminalSimpleLoginMethods
    {
        /// <summary>
        /// Each flag is 0x100 shifted left by the method number minus one, giving Pin 0x100, Card
        /// 0x200 and Pwd 0x400.
        /// </summary>
        Pin = 0x100 << ((int)TerminalLoginMethod.Simple - 1),
        Card = 0x100 << ((int)TerminalLoginMethod.CardPin - 1),
        Pwd = 0x100 << ((int)TerminalLoginMethod.CardPass - 1)

    }
}
