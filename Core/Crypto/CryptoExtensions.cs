/*
 * Reversibly transforms strings by circularly rotating each byte by an amount drawn from a fixed
 * byte table.
 */
using System;
using System.Linq;
using System.Text;

namespace Core.Crypto;

public static class CryptoExtensions
{
    private static readonly byte[] tape = "<obfuscation-key-placeholder-32>".Select(c => (byte)c).ToArray();


    public static byte Rotate(this byte b, int bits, bool left)
    {
        return !left ? (byte)((b >> bits) | (b << (8 - bits))) : (byte)((b << bits) | (b >> (8 - bits)));
    }

    public static string EncodeDecodeString(this string value, bool encode = false)
    {
        // Encoding rotates the UTF-8 bytes left by tape[i % length] % 8 bits and returns Base64;
        // decoding reads Base64, rotates right by the same amounts and reads UTF-8.
        return (encode ? (Func<byte[], string>)Convert.ToBase64String : Encoding.UTF8.GetString)((encode ? (Func<string, byte[]>)Encoding.UTF8.GetBytes : Convert.FromBase64String)(value)
            .Select((b, i) => b.Rotate(tape[i % tape.Length] % 8, encode)).ToArray());
    }
}
