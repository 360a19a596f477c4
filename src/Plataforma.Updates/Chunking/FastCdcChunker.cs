namespace Plataforma.Updates.Chunking;

/// <summary>
/// Corte por contenido (FastCDC con gear hash y máscaras normalizadas): insertar bytes en un
/// fichero sólo cambia los chunks cercanos, el resto conserva su id.
/// </summary>
public sealed class FastCdcChunker
{
    /// <summary>Límite superior de un chunk: se lee entero en memoria.</summary>
    public const int MaxChunkSize = 64 * 1024 * 1024;

    private static readonly ulong[] Gear = CreateGear();

    private readonly int _min;
    private readonly int _avg;
    private readonly int _max;
    private readonly ulong _maskSmall;
    private readonly ulong _maskLarge;

    public FastCdcChunker(int minSize, int avgSize, int maxSize)
    {
        if (minSize < 64 || avgSize <= minSize || maxSize <= avgSize || maxSize > MaxChunkSize)
        {
            throw new ArgumentException("Los tamaños de chunk deben cumplir 64 <= min < avg < max <= 64 MiB.");
        }

        _min = minSize;
        _avg = avgSize;
        _max = maxSize;
        int bits = (int)Math.Round(Math.Log2(avgSize));
        // Antes del tamaño medio se exige un bit más (cortes menos probables) y después uno menos.
        _maskSmall = HighBits(bits + 1);
        _maskLarge = HighBits(bits - 1);
    }

    /// <summary>Parte el flujo en chunks consecutivos; el último puede ser más corto que el mínimo.</summary>
    public IEnumerable<ChunkInfo> Split(Stream stream)
    {
        byte[] buffer = new byte[_max];
        int filled = 0;
        long offset = 0;
        while (true)
        {
            int read;
            while (filled < _max && (read = stream.Read(buffer, filled, _max - filled)) > 0)
            {
                filled += read;
            }

            if (filled == 0)
            {
                yield break;
            }

            int cut = Cut(buffer.AsSpan(0, filled));
            string id = ChunkId.Compute(buffer.AsSpan(0, cut));
            yield return new ChunkInfo(id, offset, cut);
            offset += cut;
            filled -= cut;
            Buffer.BlockCopy(buffer, cut, buffer, 0, filled);
        }
    }

    private int Cut(ReadOnlySpan<byte> data)
    {
        if (data.Length <= _min)
        {
            return data.Length;
        }

        ulong hash = 0;
        int normal = Math.Min(_avg, data.Length);
        int i = _min;
        for (; i < normal; i++)
        {
            hash = (hash << 1) + Gear[data[i]];
            if ((hash & _maskSmall) == 0)
            {
                return i + 1;
            }
        }

        for (; i < data.Length; i++)
        {
            hash = (hash << 1) + Gear[data[i]];
            if ((hash & _maskLarge) == 0)
            {
                return i + 1;
            }
        }

        return data.Length;
    }

    private static ulong HighBits(int bits) => bits <= 0 ? 0 : ~0UL << (64 - Math.Min(bits, 63));

    /// <summary>Tabla fija (SplitMix64 desde una semilla constante): todos los equipos cortan igual.</summary>
    private static ulong[] CreateGear()
    {
        ulong[] table = new ulong[256];
        ulong state = 0x9E3779B97F4A7C15;
        for (int i = 0; i < table.Length; i++)
        {
            state += 0x9E3779B97F4A7C15;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            table[i] = z ^ (z >> 31);
        }

        return table;
    }
}
