namespace Talvibex.Core.Pdf;

/// <summary>RC4 (stream cipher simétrico). PDF o usa para cifrar strings e streams no
/// /Standard com V&lt;4. A implementação é trivial, mas mutável — <b>instância nova por objeto</b>.</summary>
internal sealed class Rc4
{
    private int _i, _j;
    /// <summary>
    /// Permutation state; _i and _j persist across Process calls so successive calls continue one
    /// keystream.
    /// </summary>
    private readonly byte[] _s = new byte[256];

    public Rc4(ReadOnlySpan<byte> key)
    {
        for (var k = 0; k < 256; k++) _s[k] = (byte)k;
        // An empty key leaves the identity permutation and skips scheduling, which would otherwise
        // divide by zero in i % key.Length.
        if (key.Length == 0) return;
        var j = 0;
        for (var i = 0; i < 256; i++)
        {
            // Precedence makes this (j + _s[i] + key[...]) & 255, keeping j within 0..255.
            j = j + _s[i] + key[i % key.Length] & 255;
            (_s[i], _s[j]) = (_s[j], _s[i]);
        }
    }

    public void Process(Span<byte> data)
    {
        var i = _i; var j = _j; var s = _s;
        for (var k = 0; k < data.Length; k++)
        {
            i = i + 1 & 255; j = j + s[i] & 255;
            (s[i], s[j]) = (s[j], s[i]);
            data[k] ^= s[s[i] + s[j] & 255];
        }
        _i = i; _j = j;
    }

    /// <summary>
    /// Copies the input and uses a fresh instance, so the caller's data and any other keystream
    /// stay untouched.
    /// </summary>
    public static byte[] Apply(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        var output = data.ToArray();
        new Rc4(key).Process(output);
        return output;
    }
}
