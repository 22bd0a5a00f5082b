namespace Elrivia.Update;

/// <summary>
/// Content-defined chunking: a rolling hash over the last 64 bytes picks each boundary, so bytes
/// inserted early in a file move only the chunk they land in and every later chunk keeps its
/// hash. That is what lets a new build share most of its chunks with the files already on disk.
/// </summary>
public static class Chunker
{
    public const int MinSize = 256 << 10;
    public const int MaxSize = 4 << 20;

    // A boundary is where the top 20 bits of the hash are zero: one in 2^20 positions, so chunks
    // average about 1 MiB past the minimum.
    private const ulong BoundaryMask = 0xFFFFF00000000000;

    // Fixed pseudo-random values per byte; they must never change, or a republished build would
    // share no chunks with the one before it.
    private static readonly ulong[] Gear = MakeGear();

    private static ulong[] MakeGear()
    {
        var gear = new ulong[256];
        ulong state = 0x456C72697669614FUL;
        for (var i = 0; i < gear.Length; i++)
        {
            // splitmix64
            var z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            gear[i] = z ^ (z >> 31);
        }
        return gear;
    }

    /// <summary>Hands each chunk to <paramref name="onChunk"/> in order; the memory is reused once it returns.</summary>
    public static void Split(Stream stream, Action<ReadOnlyMemory<byte>> onChunk)
    {
        var buffer = new byte[MaxSize];
        var filled = 0;
        var ended = false;
        while (true)
        {
            // The buffer is kept full, so a chunk shorter than MaxSize only ever comes from a
            // boundary or from the end of the stream.
            while (!ended && filled < buffer.Length)
            {
                var read = stream.Read(buffer, filled, buffer.Length - filled);
                if (read == 0) ended = true;
                filled += read;
            }
            if (filled == 0) return;
            var cut = Boundary(buffer.AsSpan(0, filled));
            onChunk(buffer.AsMemory(0, cut));
            Buffer.BlockCopy(buffer, cut, buffer, 0, filled - cut);
            filled -= cut;
        }
    }

    private static int Boundary(ReadOnlySpan<byte> data)
    {
        if (data.Length <= MinSize) return data.Length;
        ulong hash = 0;
        for (var i = MinSize; i < data.Length; i++)
        {
            hash = (hash << 1) + Gear[data[i]];
            if ((hash & BoundaryMask) == 0) return i + 1;
        }
        return data.Length;
    }
}
