/*
 * Decodes QUIC variable-length integers. The top two bits of the first byte select a total size of
 * 1, 2, 4 or 8 bytes, and the remaining bits are read big-endian; a short buffer raises
 * FormatException.
 */
using System;

namespace TalleTia.Infrastructure.Services.Deeplink;

internal static class QuicVarint
{
    /// <summary>
    /// Читает QUIC Variable-Length Integer (RFC 9000, 2.1) по смещению <paramref name="offset"/>.
    /// Возвращает (значение, смещение после чтения).
    /// </summary>
    public static (ulong value, int nextOffset) Decode(ReadOnlySpan<byte> data, int offset)
    {
        if (offset >= data.Length) throw new FormatException("Неожиданный конец данных при чтении varint.");

        byte first = data[offset];
        // For example, 0x7B 0xBD has prefix 1, so the value is (0x3B << 8) | 0xBD = 15293 and the
        // next offset is offset + 2.
        int prefix = first >> 6;

        switch (prefix)
        {
            case 0:
                return ((ulong)(first & 0x3F), offset + 1);
            case 1:
                if (offset + 2 > data.Length) throw new FormatException("Обрезанный 2-байтовый varint.");
                return ((ulong)(((first & 0x3F) << 8) | data[offset + 1]), offset + 2);
            case 2:
                if (offset + 4 > data.Length) throw new FormatException("Обрезанный 4-байтовый varint.");
                return (((ulong)(first & 0x3F) << 24) | ((ulong)data[offset + 1] << 16) | ((ulong)data[offset + 2] << 8) | data[offset + 3], offset + 4);
            default:
                if (offset + 8 > data.Length) throw new FormatException("Обрезанный 8-байтовый varint.");
                // The first byte's six value bits form the top of the value; each later byte i is
                // shifted by 8 * (7 - i), so byte 7 lands in the lowest eight bits.
                ulong val8 = (ulong)(first & 0x3F) << 56;
                for (int i = 1; i < 8; i++)
                {
                    val8 |= (ulong)data[offset + i] << (8 * (7 - i));
                }
                return (val8, offset + 8);
        }
    }
}
