/*
 * Checks an ECDSA P-256 signature over a byte array, using a public key supplied in DER
 * SubjectPublicKeyInfo form, such as the one PublicKey reads from the embedded resource. Verify
 * hand-parses the key and the DER signature through the small Read parser, turns them into a CNG
 * public blob and a raw 64-byte r||s signature, then checks the SHA-256 hash of the data. Any
 * parse failure or exception yields false rather than an error.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using static System.Buffer;

namespace Fenvafen.Launcher;

// Verifies ECDSA P-256 signatures against the public key embedded as a resource.
internal static class Signature
{
    public static byte[] PublicKey()
    {
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("update-key.der"))
        {
            var bytes = new byte[input.Length];
            var offset = 0;
            // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
            // full; a zero read before then throws instead of returning a short key.
            while (offset < bytes.Length)
            {
                var read = input.Read(bytes, offset, bytes.Length - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
            return bytes;
        }
    }

    public static bool Verify(byte[] data, byte[] derSignature, byte[] subjectPublicKeyInfo)
    {
        try
        {
            var point = PointOf(subjectPublicKeyInfo);
            var raw = PlainSignature(derSignature);
            // Verification needs a parsed key point and a parsed signature; if either is null, the
            // result is false before any crypto object is created.
            if (point == null || raw == null) return false;
            // CNG public blob layout: four magic bytes "ECS1", key size 32 as a little-endian int
            // in bytes 4 to 7, then X and Y of 32 bytes each, for 8 + 64 = 72 bytes.
            var blob = new byte[72];
            blob[0] = (byte)'E';
            blob[1] = (byte)'C';
            blob[2] = (byte)'S';
            blob[3] = (byte)'1';
            blob[4] = 32;
            // Index 1 skips the 0x04 uncompressed-point prefix that PointOf keeps.
            BlockCopy(point, 1, blob, 8, 64);
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key))
                return ecdsa.VerifyHash(hash, raw);
        }
        catch (System.Exception) { return false; }
    }

    private sealed class Der
    {
        public byte Tag;
        public int Start;
        public int Length;
        public int End { get { return Start + Length; } }
    }
    private static readonly byte[] OidEcPublicKey = { 42, 134, 72, 206, 61, 2, 1 };
    private static readonly byte[] OidPrime256v1 = { 42, 134, 72, 206, 61, 3, 1, 7 };
    /// <summary>
    /// Returns null when the header or the content would pass limit. A high bit in the length byte
    /// means that many following length bytes, with only 1 or 2 allowed: 30 81 87 gives count 1,
    /// size 135, header 3.
    /// </summary>
    private static Der Read(byte[] bytes, int at, int limit)
    {
        if (at + 2 > limit) return null;
        var item = new Der { Tag = bytes[at] };
        int size = bytes[at + 1];
        var header = 2;
        if ((size & 128) != 0)
        {
            var count = size & 127;
            if (count == 0 || count > 2 || at + 2 + count > limit) return null;
            size = 0;
            for (var index = 0; index < count; index++) size = (size << 8) | bytes[at + 2 + index];
            header += count;
        }
        item.Start = at + header;
        item.Length = size;
        if (item.End > limit) return null;
        return item;
    }
    private static bool Same(byte[] bytes, Der item, byte[] expected)
    {
        if (item == null || item.Length != expected.Length) return false;
        for (var i = 0; i < expected.Length; i++) if (bytes[item.Start + i] != expected[i]) return false;
        return true;
    }
    private static byte[] PointOf(byte[] spki)
    {
        var outer = Read(spki, 0, spki.Length);
        if (outer == null || outer.Tag != 48 || outer.End != spki.Length) return null;
        var algorithm = Read(spki, outer.Start, outer.End);
        if (algorithm == null || algorithm.Tag != 48) return null;
        var type = Read(spki, algorithm.Start, algorithm.End);
        if (type == null || type.Tag != 6 || !Same(spki, type, OidEcPublicKey)) return null;
        var curve = Read(spki, type.End, algorithm.End);
        if (curve == null || curve.Tag != 6 || !Same(spki, curve, OidPrime256v1) || curve.End != algorithm.End) return null;
        var key = Read(spki, algorithm.End, outer.End);
        // ASN.1 bit strings include one unused-bit count byte before the EC point.
        if (key == null || key.Tag != 3 || key.End != outer.End || key.Length != 66) return null;
        // The unused-bit count must be 0, and 4 marks an uncompressed point, so the 65 copied
        // bytes are 0x04, X and Y.
        if (spki[key.Start] != 0 || spki[key.Start + 1] != 4) return null;
        var result = new byte[65];
        BlockCopy(spki, key.Start + 1, result, 0, 65);
        return result;
    }
    private static byte[] PlainSignature(byte[] der)
    {
        var outer = Read(der, 0, der.Length);
        if (outer == null || outer.Tag != 48 || outer.End != der.Length) return null;
        var r = Read(der, outer.Start, outer.End);
        if (r == null || r.Tag != 2) return null;
        var s = Read(der, r.End, outer.End);
        if (s == null || s.Tag != 2 || s.End != outer.End) return null;
        var result = new byte[64];
        // r fills bytes 0 to 31 and s fills bytes 32 to 63, which is the raw layout VerifyHash
        // takes.
        if (!Number(der, r, result, 0) || !Number(der, s, result, 32)) return null;
        return result;
    }
    /// <summary>
    /// Rejects empty or negative INTEGERs and strips leading zeros. It then right-aligns the value
    /// in a 32-byte slot: a 33-byte r with a leading 0 drops to 32 bytes, and a 31-byte value lands
    /// at offset + 1.
    /// </summary>
    private static bool Number(byte[] der, Der item, byte[] target, int offset)
    {
        var start = item.Start;
        var length = item.Length;
        if (length == 0) return false;
        if ((der[start] & 128) != 0) return false;
        while (length > 1 && der[start] == 0) { start++; length--; }
        if (length > 32) return false;
        BlockCopy(der, start, target, offset + 32 - length, length);
        return true;
    }
}
