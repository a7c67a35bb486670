using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvirix.Core
{
	/// <summary>
	/// Provides functionality to convert LongInt to Base36 Encoding.
	/// </summary>
    public static class Base36
    {
        #region Constants
		
        /// <summary>
        /// The index of each character is its digit value, so only uppercase letters decode. A
        /// lowercase letter has no key in CharValues.
        /// </summary>
        private static readonly char[] BaseChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
		private static readonly Dictionary<char, int> CharValues = BaseChars.Select((c, i) => new { Char = c, Index = i }).ToDictionary(c => c.Char, c => c.Index);

		#endregion
        
		/// <summary>
		/// Base36 encode a long into a string. 
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static string LongToBase(long value)
		{
			var radix = BaseChars.Length;
			// Expects a non-negative value, because the digit is taken from value % 36. Example: 0
			// gives a size of max(0, 1) + 1 = 2 slots, and "0" is returned.
			var chars = new char[Math.Max((int)Math.Ceiling(Math.Log(value + 1d, radix)), 1) + 1]; // one spare digit: Math.Log can round a power of 36 down to its exponent

			int i = chars.Length;
			do
			{
				// Digits are written from the end, least significant first. Example: 100 % 36 = 28
				// gives 'S', then 100 / 36 = 2 gives '2', for "2S".
				chars[--i] = BaseChars[(value % radix)];
				value /= radix;
			} while (value > 0);

			// Unused leading slots, including the spare, are skipped.
			return new string(chars, i, chars.Length - i);
		}

		/// <summary>
		/// Decode a Base36 string into a long value.
		/// </summary>
		public static long BaseToLong(string number)
		{
			char[] chrs = number.ToCharArray();
			int m = chrs.Length - 1;
			int n = BaseChars.Length;

			// The first character is the most significant digit: "2S" = 2*36 + 28 = 100. An empty
			// string gives 0. A character outside BaseChars throws KeyNotFoundException.
			return chrs.Select(t => CharValues[t]).Select(x => (long)x * (long)Math.Pow(n, m--)).Sum();
		}
    }
}
