// For each argument: its SHA-256, SHA-512 and BLAKE2b-256 in hex, then a fresh ED25519 key signs
// it both ways and each signature is checked on the message and on a copy with one byte changed.
using System;
using System.Text;
using eduEd25519;

foreach (string text in args)
{
    byte[] data = Encoding.UTF8.GetBytes(text);
    using var sha256 = new SHA256();
    using var sha512 = new SHA512();
    using var blake2b = new BLAKE2b(256);
    Console.WriteLine(text);
    Console.WriteLine("  SHA-256     " + Convert.ToHexStringLower(sha256.ComputeHash(data)));
    Console.WriteLine("  SHA-512     " + Convert.ToHexStringLower(sha512.ComputeHash(data)));
    Console.WriteLine("  BLAKE2b-256 " + Convert.ToHexStringLower(blake2b.ComputeHash(data)));

    using var key = new ED25519();
    byte[] signature = key.SignDetached(data);
    Console.WriteLine("  detached signature: " + Checked(key.VerifyDetached(data, signature))
        + "; changed message: " + Checked(key.VerifyDetached(ChangeLastByte(data), signature)));

    byte[] smsg = key.SignCombined(data);
    byte[] opened = null;
    Console.WriteLine("  combined signature: " + Checked(key.VerifyCombined(smsg, ref opened))
        + "; changed message: " + Checked(key.VerifyCombined(ChangeLastByte(smsg), ref opened)));
}

static string Checked(bool verified) => verified ? "verified" : "refused";

// An empty message gets one byte instead, so the copy always differs.
static byte[] ChangeLastByte(byte[] bytes)
{
    byte[] changed = bytes.Length > 0 ? (byte[])bytes.Clone() : new byte[1];
    changed[changed.Length - 1] ^= 1;
    return changed;
}
