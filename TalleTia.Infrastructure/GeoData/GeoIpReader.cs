/*
 * Decodes a protobuf-encoded geoip.dat by hand. The file is a run of length-delimited top-level
 * entries, and each entry holds a country code and repeated CIDR records. Both public methods load
 * the whole file and walk it from offset 0 with one position that ReadGeoIpEntry advances one
 * entry at a time. ReadVarint and SkipField do the wire-level decoding at every nesting level, and
 * malformed data surfaces as InvalidDataException.
 */
using System.Net;
using System.Text;
using TalleTia.Core.Interfaces;

namespace TalleTia.Infrastructure.GeoData;

/// <summary>
/// Читает V2Fly-формат geoip.dat без внешней protobuf-зависимости.
/// Схема (config.proto):
/// <code>
///   message GeoIP  { string country_code = 1; repeated CIDR cidr = 2; }
///   message CIDR   { bytes ip = 1; uint32 prefix = 2; }
///   message GeoIPList { repeated GeoIP entry = 1; }
/// </code>
/// </summary>
public sealed class GeoIpReader : IGeoIpReader
{
    /// <summary>
    /// Returns each distinct country code once, sorted ignoring case. The set compares
    /// case-insensitively, so the first spelling seen is the one kept. An empty file gives an empty
    /// list, and entries with an empty code are dropped.
    /// </summary>
    public IReadOnlyList<string> ListCategories(string datPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datPath);

        var bytes = File.ReadAllBytes(datPath);
        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var pos = 0;
        while (pos < bytes.Length)
        {
            // With parseCidrs false, CIDR bodies are stepped over by their length and never
            // decoded.
            var entry = ReadGeoIpEntry(bytes, ref pos, parseCidrs: false);
            if (!string.IsNullOrEmpty(entry.CountryCode) && seen.Add(entry.CountryCode))
            {
                results.Add(entry.CountryCode);
            }
        }

        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>
    /// Concatenates, in file order, the CIDRs of every entry whose code equals category ignoring
    /// case, so a code that repeats in the file contributes all of its lists. An unknown category
    /// gives an empty list, and the file is read again on every call.
    /// </summary>
    public IReadOnlyList<string> GetCidrs(string datPath, string category)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        var bytes = File.ReadAllBytes(datPath);
        var results = new List<string>();

        var pos = 0;
        while (pos < bytes.Length)
        {
            var entry = ReadGeoIpEntry(bytes, ref pos, parseCidrs: true);
            if (string.Equals(entry.CountryCode, category, StringComparison.OrdinalIgnoreCase))
            {
                results.AddRange(entry.Cidrs);
            }
        }

        return results;
    }

    private readonly record struct GeoIpEntry(string CountryCode, IReadOnlyList<string> Cidrs);

    /// <summary>
    /// Reads one top-level entry starting at pos and leaves pos at the end of its body, which is
    /// what lets the callers' loops reach the next entry. A later country_code field overwrites an
    /// earlier one, and unknown fields are skipped by wire type. Cidrs is empty when parseCidrs is
    /// false or the entry has none.
    /// </summary>
    private static GeoIpEntry ReadGeoIpEntry(ReadOnlySpan<byte> bytes, ref int pos, bool parseCidrs)
    {
        // Top-level: tag = (1 << 3) | 2 (length-delimited, GeoIPList.entry).
        var tag = ReadVarint(bytes, ref pos);
        // The low three bits are the wire type and the rest is the field number, so a tag of 0x0A
        // (10) splits into field 1 with wire type 2.
        var fieldNumber = (int)(tag >> 3);
        var wireType = (int)(tag & 0b111);
        if (fieldNumber != 1 || wireType != 2)
        {
            throw new InvalidDataException(
                $"Неожиданный тег верхнего уровня в geoip.dat (field={fieldNumber}, wire={wireType}). " +
                "Файл повреждён или неправильного формата.");
        }

        var bodyLen = (int)ReadVarint(bytes, ref pos);
        var bodyEnd = pos + bodyLen;
        if (bodyEnd > bytes.Length)
        {
            throw new InvalidDataException("Длина GeoIP-записи выходит за границы файла.");
        }

        var countryCode = string.Empty;
        List<string>? cidrs = null;

        while (pos < bodyEnd)
        {
            var fieldTag = ReadVarint(bytes, ref pos);
            var fNum = (int)(fieldTag >> 3);
            var wType = (int)(fieldTag & 0b111);

            switch (fNum)
            {
                case 1 when wType == 2:
                {
                    var len = (int)ReadVarint(bytes, ref pos);
                    countryCode = Encoding.UTF8.GetString(bytes.Slice(pos, len));
                    pos += len;
                    break;
                }
                case 2 when wType == 2:
                {
                    var len = (int)ReadVarint(bytes, ref pos);
                    if (parseCidrs)
                    {
                        cidrs ??= [];
                        ParseCidr(bytes.Slice(pos, len), cidrs);
                    }

                    pos += len;
                    break;
                }
                default:
                    SkipField(bytes, ref pos, wType);
                    break;
            }
        }

        return new GeoIpEntry(countryCode, cidrs ?? []);
    }

    private static void ParseCidr(ReadOnlySpan<byte> body, List<string> result)
    {
        var ipBytes = ReadOnlySpan<byte>.Empty;
        uint prefix = 0;

        var pos = 0;
        while (pos < body.Length)
        {
            var tag = ReadVarint(body, ref pos);
            var fieldNumber = (int)(tag >> 3);
            var wireType = (int)(tag & 0b111);

            switch (fieldNumber)
            {
                case 1 when wireType == 2:
                {
                    var len = (int)ReadVarint(body, ref pos);
                    ipBytes = body.Slice(pos, len);
                    pos += len;
                    break;
                }
                case 2 when wireType == 0:
                    prefix = (uint)ReadVarint(body, ref pos);
                    break;
                default:
                    SkipField(body, ref pos, wireType);
                    break;
            }
        }

        if (ipBytes.Length == 0)
        {
            return;
        }

        // IPv4: 4 байта. IPv6: 16 байт. Прочее — пропускаем.
        if (ipBytes.Length != 4 && ipBytes.Length != 16)
        {
            return;
        }

        var ip = new IPAddress(ipBytes);
        result.Add($"{ip}/{prefix}");
    }

    /// <summary>
    /// Decodes a base-128 varint, taking seven bits per byte with the lowest group first, where a
    /// set high bit means another byte follows; 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. At most
    /// ten bytes are accepted, because the check trips only once shift passes 63. Running out of
    /// data in the middle of a value throws.
    /// </summary>
    private static ulong ReadVarint(ReadOnlySpan<byte> bytes, ref int pos)
    {
        ulong result = 0;
        var shift = 0;
        while (true)
        {
            if (pos >= bytes.Length)
            {
                throw new InvalidDataException("Неожиданный конец файла при чтении varint.");
            }

            var b = bytes[pos++];
            result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                break;
            }

            shift += 7;
            if (shift > 63)
            {
                throw new InvalidDataException("Varint > 64 бит — повреждённый geoip.dat.");
            }
        }

        return result;
    }

    /// <summary>
    /// Steps over an unhandled field by its wire type. A varint is read and dropped, types 1 and 5
    /// are fixed at 8 and 4 bytes, and type 2 skips its length prefix plus that many bytes. Any
    /// other wire type, including the group markers 3 and 4, throws.
    /// </summary>
    private static void SkipField(ReadOnlySpan<byte> bytes, ref int pos, int wireType)
    {
        switch (wireType)
        {
            case 0:
                _ = ReadVarint(bytes, ref pos);
                break;
            case 1:
                pos += 8;
                break;
            case 2:
            {
                var len = (int)ReadVarint(bytes, ref pos);
                pos += len;
                break;
            }
            case 5:
                pos += 4;
                break;
            default:
                throw new InvalidDataException($"Неизвестный protobuf wire type {wireType} в geoip.dat.");
        }
    }
}
