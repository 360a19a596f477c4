/*
 * Checks the FastCDC chunker on random data: splitting the same bytes twice gives the same chunks,
 * the chunks cover the input with sizes inside the limit, and each id is the hash of its bytes. It
 * then inserts ten bytes in the middle to show that only chunks near the edit change, because
 * boundaries depend on content. Constructor size validation and the chunk id format are checked as
 * well.
 */
using Plataforma.Updates.Chunking;

namespace Plataforma.Tests.Updates;

public class ChunkingTests
{
    private static byte[] RandomBytes(int length, int seed)
    {
        byte[] data = new byte[length];
        // A fixed seed makes the same bytes come back on every run.
        new Random(seed).NextBytes(data);
        return data;
    }

    private static List<ChunkInfo> Split(byte[] data) =>
        new FastCdcChunker(256, 1024, 4096).Split(new MemoryStream(data)).ToList();

    [Fact]
    public void Chunks_are_deterministic_contiguous_and_an_insertion_only_changes_nearby_chunks()
    {
        byte[] data = RandomBytes(200_000, 1);
        List<ChunkInfo> first = Split(data);

        Assert.Equal(first, Split(data));
        // The lengths are summed as long, and the total must equal the input size, so no bytes are
        // dropped or repeated.
        Assert.Equal(data.Length, first.Sum(c => (long)c.Length));
        Assert.All(first, c => Assert.InRange(c.Length, 1, 4096));
        Assert.All(first, c => Assert.Equal(ChunkId.Compute(data.AsSpan((int)c.Offset, c.Length)), c.Id));
        // 200,000 bytes at an average of 1,024 gives around 195 chunks, so more than 50 shows that
        // boundaries are actually found.
        Assert.True(first.Count > 50);

        // Ten new bytes at offset 100,000; the boundaries after the edit fall in the same places
        // again, so between one and three original chunk ids disappear.
        byte[] edited = [.. data[..100_000], .. RandomBytes(10, 2), .. data[100_000..]];
        HashSet<string> after = Split(edited).Select(c => c.Id).ToHashSet();
        int lost = first.Count(c => !after.Contains(c.Id));
        Assert.InRange(lost, 1, 3);
    }

    [Theory]
    [InlineData(0, 1024, 4096)]
    [InlineData(1024, 1024, 4096)]
    [InlineData(256, 4096, 4096)]
    public void Bad_sizes_are_refused(int min, int avg, int max) =>
        Assert.Throws<ArgumentException>(() => new FastCdcChunker(min, avg, max));

    [Fact]
    public void Chunk_ids_are_lowercase_sha256_hex()
    {
        string id = ChunkId.Compute("abc"u8);
        Assert.True(ChunkId.IsValid(id));
        Assert.False(ChunkId.IsValid(id.ToUpperInvariant()));
        // Uppercase hex fails, and so does a 63-character string.
        Assert.False(ChunkId.IsValid(id[1..]));
    }
}
