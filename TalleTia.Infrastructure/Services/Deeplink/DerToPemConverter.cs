/*
 * Turns a buffer of DER certificates placed back to back into PEM text. SplitDerChain walks the
 * buffer, using ReadAsn1Length to find where each top-level SEQUENCE ends, and copies each one
 * out; Convert then Base64-encodes each copy and wraps it in BEGIN/END CERTIFICATE lines.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalleTia.Infrastructure.Services.Deeplink;

/// <summary>
/// Конвертер цепочки DER-сертификатов в PEM без внешних зависимостей.
/// </summary>
internal static class DerToPemConverter
{
    public static string Convert(ReadOnlySpan<byte> der)
    {
        var chain = SplitDerChain(der);
        // An empty input never enters the split loop, so it yields an empty string rather than an
        // exception.
        if (chain.Count == 0) return "";

        var sb = new StringBuilder();
        foreach (var cert in chain)
        {
            var base64 = System.Convert.ToBase64String(cert);
            sb.Append("-----BEGIN CERTIFICATE-----\n");
            // Body lines hold at most 64 characters, each ending in '\n'; a 100-character Base64
            // string gives lines of 64 and 36.
            for (int i = 0; i < base64.Length; i += 64)
                sb.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
            sb.Append("-----END CERTIFICATE-----\n");
        }
        return sb.ToString();
    }

    private static List<byte[]> SplitDerChain(ReadOnlySpan<byte> data)
    {
        var result = new List<byte[]>();
        int pos = 0;
        while (pos < data.Length)
        {
            if (data[pos] != 0x30) throw new FormatException($"Ожидался ASN.1 SEQUENCE (0x30) на смещении {pos}, получено 0x{data[pos]:X2}.");

            // The returned offset is where the content starts, so the slice from pos to end covers
            // the tag, the length bytes and the content together.
            var (contentLength, contentOffset) = ReadAsn1Length(data, pos + 1);
            int end = contentOffset + contentLength;

            if (end > data.Length) throw new FormatException("Обрезанный DER-сертификат.");
            result.Add(data.Slice(pos, end - pos).ToArray());
            pos = end;
        }
        return result;
    }

    private static (int length, int nextOffset) ReadAsn1Length(ReadOnlySpan<byte> data, int offset)
    {
        if (offset >= data.Length) throw new FormatException("Конец данных при чтении длины ASN.1.");
        byte firstByte = data[offset];

        // In short form the byte is the length itself: 0x2A means 42 content bytes starting at
        // offset + 1.
        if (firstByte < 0x80) return (firstByte, offset + 1);

        // In long form the low seven bits count the length bytes that follow: 0x82 0x03 0x1A gives
        // 0x031A = 794, with content at offset + 3.
        int lengthBytes = firstByte & 0x7F;
        if (lengthBytes == 0 || offset + 1 + lengthBytes > data.Length) throw new FormatException("Некорректное кодирование длины ASN.1.");

        int len = 0;
        for (int i = 0; i < lengthBytes; i++)
        {
            len = (len << 8) | data[offset + 1 + i];
        }
        return (len, offset + 1 + lengthBytes);
    }
}
