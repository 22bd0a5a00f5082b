/*
 * Verifies ECDSA signatures over SHA-256 on the P-256 curve using plain BigInteger arithmetic on
 * affine points. Verify reads the public point and r, s, checks their ranges and that the point is
 * on the curve, then builds z·w·G + r·w·Q with Mul and Add and compares that point's x coordinate
 * mod N to r.
 */
using System.Numerics;

using System.Security.Cryptography;



namespace Elrivia.Update;



/// <summary>

/// Plain verification for the single signature shape used by manifests: NIST P-256 points in an X509

/// SubjectPublicKeyInfo and IEEE P1363 signatures over SHA-256. Used where the runtime's own ECDsa is not

/// available.

/// </summary>

public static class P256

{

    private static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");

    private static readonly BigInteger A = P - 3;

    private static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");

    private static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");

    private static readonly Point G = new(

        Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),

        Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));



    private static BigInteger Hex(string h) => BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber);

    /// <summary>
    /// BigInteger % keeps the dividend's sign, so -7 % 5 gives -2, which is corrected here to 3.
    /// </summary>
    private static BigInteger Mod(BigInteger x, BigInteger m) { var r = x % m; return r.Sign < 0 ? r + m : r; }

    /// <summary>
    /// The inverse is x^(m-2) mod m by Fermat's little theorem, which needs a prime modulus.
    /// </summary>
    private static BigInteger Inv(BigInteger x, BigInteger m) => BigInteger.ModPow(Mod(x, m), m - 2, m);

    private static BigInteger Int(ReadOnlySpan<byte> bigEndian) => new(bigEndian, isUnsigned: true, isBigEndian: true);



    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> subjectPublicKeyInfo)

    {

        // r and s take 32 bytes each, and an uncompressed point takes 65.
        if (signature.Length != 64 || subjectPublicKeyInfo.Length < 65) return false;

        // The point is read as the last 65 bytes of the key, without parsing the DER header before
        // it.
        var q = subjectPublicKeyInfo[^65..];

        if (q[0] != 0x04) return false;

        var Q = new Point(Int(q.Slice(1, 32)), Int(q.Slice(33, 32)));

        if (!OnCurve(Q)) return false;

        var r = Int(signature[..32]);

        var s = Int(signature[32..]);

        if (r.IsZero || s.IsZero || r >= N || s >= N) return false;

        // The 32-byte digest is read big-endian as z.
        var z = Int(SHA256.HashData(data));

        var w = Inv(s, N);

        var R = Add(Mul(Mod(z * w, N), G), Mul(Mod(r * w, N), Q));

        return !R.Infinity && Mod(R.X, N) == r;

    }



    /// <summary>
    /// Checks y² = x³ + Ax + B mod P, with both coordinates below P.
    /// </summary>
    private static bool OnCurve(Point q) => !q.Infinity && q.X < P && q.Y < P && Mod(q.Y * q.Y - (q.X * q.X * q.X + A * q.X + B), P).IsZero;

    private readonly struct Point

    {

        public static readonly Point Zero = new(true);

        public readonly BigInteger X, Y;

        public readonly bool Infinity;

        public Point(BigInteger x, BigInteger y) { X = x; Y = y; Infinity = false; }

        private Point(bool inf) { X = Y = BigInteger.Zero; Infinity = inf; }

    }



    private static Point Add(Point p, Point q)

    {

        if (p.Infinity) return q;

        if (q.Infinity) return p;

        BigInteger m;

        // Equal X means either opposite points, whose sum is infinity, or the same point, which
        // takes the tangent slope.
        if (p.X == q.X)

        {

            if (Mod(p.Y + q.Y, P).IsZero) return Point.Zero;

            m = Mod((3 * p.X * p.X + A) * Inv(2 * p.Y, P), P);

        }

        else

            m = Mod((q.Y - p.Y) * Inv(q.X - p.X, P), P);

        var x = Mod(m * m - p.X - q.X, P);

        return new Point(x, Mod(m * (p.X - x) - p.Y, P));

    }

    private static Point Mul(BigInteger k, Point p)

    {

        var r = Point.Zero;

        // Double-and-add from the top bit: k = 5 (binary 101) gives p, then 2p, then 4p + p = 5p;
        // k = 0 returns Zero.
        for (var i = (int)k.GetBitLength() - 1; i >= 0; i--)

        {

            r = Add(r, r); if (!((k >> i) & BigInteger.One).IsZero) r = Add(r, p);

        }

        return r;

    }

}
