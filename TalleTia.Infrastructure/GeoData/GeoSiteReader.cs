/*
 * Decodes a protobuf-encoded geosite.dat with the same approach. The file is a sequence of
 * length-delimited entries, each with a category tag and repeated domain records, read through one
 * position that ReadGeoSiteEntry advances. ListCategories returns the distinct tags, and
 * GetDomains returns the domain patterns of one tag. Each domain record carries a match type, and
 * ParseDomain turns only exact and suffix records into output, expanding each suffix record into
 * two patterns.
 */
using System.Text;
using TalleTia.Core.Interfaces;

namespace TalleTia.Infrastructure.GeoData;

/// <summary>
/// Читает V2Fly-формат geosite.dat без внешней protobuf-зависимости.
/// Схема (config.proto):
/// <code>
///   message Domain { Type type = 1; string value = 2; ... }
///     Type: Plain=0 (substring), Regex=1, Domain=2 (suffix), Full=3 (exact)
///   message GeoSite { string country_code = 1; repeated Domain domain = 2; }
///   message GeoSiteList { repeated GeoSite entry = 1; }
/// </code>
/// Возвращаем домены, которые можно вернуть в формате правила Routing XRay
/// ("geosite:{category}"), поэтому для типа Domain (2) дополнительно
/// включаем каноничную форму <c>*.{domain}</c>.
/// </summary>
public sealed class GeoSiteReader : IGeoSiteReader
{
    /// <summary>
    /// These are the numeric values of a record's type field; 0 is also what a record without a
    /// type field is treated as.
    /// </summary>
    private const int TypePlain = 0;
    private const int TypeRegex = 1;
    private const int TypeDomain = 2;
    private const int TypeFull = 3;

    /// <summary>
    /// Returns the distinct non-empty tags, keeping the first spelling under case-insensitive
    /// comparison and sorting them ignoring case. Domain bodies are skipped without being parsed.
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
            var entry = ReadGeoSiteEntry(bytes, ref pos, parseDomains: false);
            if (!string.IsNullOrEmpty(entry.Tag) && seen.Add(entry.Tag))
            {
                results.Add(entry.Tag);
            }
        }

        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    /// <summary>
    /// Concatenates, in file order, the domain output of every entry whose tag equals category
    /// ignoring case. An unknown category returns an empty list, and the whole file is read again
    /// on each call.
    /// </summary>
    public IReadOnlyList<string> GetDomains(string datPath, string category)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        var bytes = File.ReadAllBytes(datPath);
        var results = new List<string>();

        var pos = 0;
        while (pos < bytes.Length)
        {
            var entry = ReadGeoSiteEntry(bytes, ref pos, parseDomains: true);
            if (string.Equals(entry.Tag, category, StringComparison.OrdinalIgnoreCase))
            {
                results.AddRange(entry.Domains);
            }
        }

        return results;
    }

    private readonly record struct GeoSiteEntry(string Tag, IReadOnlyList<string> Domains);

    /// <summary>
    /// Reads one top-level entry (field 1, wire type 2) and leaves pos at its end so the caller's
    /// loop reaches the next entry. A later tag field overwrites an earlier one, and unknown fields
    /// are skipped. Domains is empty when parseDomains is false or the entry has no domain records.
    /// </summary>
    private static GeoSiteEntry ReadGeoSiteEntry(ReadOnlySpan<byte> bytes, ref int pos, bool parseDomains)
    {
        var tag = ReadVarint(bytes, ref pos);
        var fieldNumber = (int)(tag >> 3);
        var wireType = (int)(tag & 0b111);
        if (fieldNumber != 1 || wireType != 2)
        {
            throw new InvalidDataException(
                $"Неожиданный тег верхнего уровня в geosite.dat (field={fieldNumber}, wire={wireType}). " +
                "Файл повреждён или неправильного формата.");
        }

        var bodyLen = (int)ReadVarint(bytes, ref pos);
        var bodyEnd = pos + bodyLen;
        if (bodyEnd > bytes.Length)
        {
            throw new InvalidDataException("Длина GeoSite-записи выходит за границы файла.");
        }

        var countryCode = string.Empty;
        List<string>? domains = null;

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
                    if (parseDomains)
                    {
                        domains ??= [];
                        ParseDomain(bytes.Slice(pos, len), domains);
                    }

                    pos += len;
                    break;
                }
                default:
                    SkipField(bytes, ref pos, wType);
                    break;
            }
        }

        return new GeoSiteEntry(countryCode, domains ?? []);
    }

    /// <summary>
    /// Decodes one domain record and appends zero, one or two strings to result. If the value field
    /// repeats, the last one wins, and a missing or whitespace-only value adds nothing. Type
    /// numbers outside the four known constants match no case in the final switch and also add
    /// nothing.
    /// </summary>
    private static void ParseDomain(ReadOnlySpan<byte> body, List<string> result)
    {
        var type = TypePlain;
        string? value = null;

        var pos = 0;
        while (pos < body.Length)
        {
            var tag = ReadVarint(body, ref pos);
            var fieldNumber = (int)(tag >> 3);
            var wireType = (int)(tag & 0b111);

            switch (fieldNumber)
            {
                case 1 when wireType == 0:
                    type = (int)ReadVarint(body, ref pos);
                    break;
                case 2 when wireType == 2:
                {
                    var len = (int)ReadVarint(body, ref pos);
                    value = Encoding.UTF8.GetString(body.Slice(pos, len));
                    pos += len;
                    break;
                }
                default:
                    SkipField(body, ref pos, wireType);
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        switch (type)
        {
            // A suffix record for example.com yields both example.com and *.example.com, so the
            // bare domain and all its subdomains are covered.
            case TypeDomain:
                // suffix-match: vkontakte.ru -> *.vkontakte.ru + сам vkontakte.ru
                result.Add(value);
                result.Add("*." + value);
                break;
            case TypeFull:
                // exact-match
                result.Add(value);
                break;
            case TypePlain:
            case TypeRegex:
                // substring/regex-записи пропускаем.
                break;
        }
    }

    /// <summary>
    /// Uses the same varint decoding as the geoip reader: seven bits per byte, lowest group first,
    /// with the high bit marking continuation, so 0x96 0x01 gives 22 + (1 &lt;&lt; 7) = 150. A
    /// value longer than ten bytes, or data that ends mid-value, throws InvalidDataException.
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
                throw new InvalidDataException("Varint > 64 бит — повреждённый geosite.dat.");
            }
        }

        return result;
    }

    /// <summary>
    /// Skips a field by its wire type. A varint is read and dropped, types 1 and 5 advance 8 and 4
    /// bytes, and type 2 advances past its length prefix and payload. Every other wire type throws.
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
                throw new InvalidDataException($"Неизвестный protobuf wire type {wireType} в geosite.dat.");
        }
    }
}
