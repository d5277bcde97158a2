using System;
using System.Collections.Generic;
using System.Text;

namespace TalleTia.Infrastructure.Services.Deeplink;

/// <summary>
/// Result of decoding a <c>tt://</c> deeplink.
/// </summary>
internal sealed record TtDeeplinkPayload(
    string Hostname,
    IReadOnlyList<string> Addresses,
    string Username,
    string Password,
    string? CustomSni,
    bool HasIpv6,
    bool SkipVerification,
    byte[]? CertificateDer,
    TtUpstreamProtocol UpstreamProtocol,
    bool AntiDpi,
    string? ClientRandomPrefix,
    string? Name,
    IReadOnlyList<string> DnsUpstreams);

/// <summary>
/// Decodes the base64url-encoded TLV payload of a <c>tt://</c> deeplink.
/// </summary>
internal static class TtDeeplinkDecoder
{
    /// <summary>
    /// Highest version tag value this decoder accepts; a link carrying a larger version is rejected
    /// rather than partly read.
    /// </summary>
    private const int CurrentVersion = 1;
    private const byte TagVersion = 0x00;
    private const byte TagHostname = 0x01;
    private const byte TagAddress = 0x02;
    private const byte TagCustomSni = 0x03;
    private const byte TagHasIpv6 = 0x04;
    private const byte TagUsername = 0x05;
    private const byte TagPassword = 0x06;
    private const byte TagSkipVerification = 0x07;
    private const byte TagCertificate = 0x08;
    private const byte TagUpstreamProtocol = 0x09;
    private const byte TagAntiDpi = 0x0A;
    private const byte TagClientRandomPrefix = 0x0B;
    private const byte TagName = 0x0C;
    private const byte TagDnsUpstreams = 0x0D;

    /// <summary>
    /// Cheap scheme check with no decoding, so a malformed payload still returns true here and
    /// fails only in Decode.
    /// </summary>
    public static bool IsTtDeeplink(string uri) =>
        !string.IsNullOrEmpty(uri) && uri.StartsWith("tt://", StringComparison.OrdinalIgnoreCase);

    public static TtDeeplinkPayload Decode(string uri)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        if (!uri.StartsWith("tt://", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Ссылка не соответствует схеме tt://.");
        }

        // Strip the scheme prefix; both "tt://" and "tt://?" forms are accepted.
        string encoded;
        if (uri["tt://".Length..].StartsWith("?", StringComparison.OrdinalIgnoreCase))
        {
            encoded = uri[("tt://".Length + 1)..];
        }
        else
        {
            encoded = uri["tt://".Length..];
        }

        if (string.IsNullOrWhiteSpace(encoded))
        {
            throw new FormatException("Пустой payload deeplink'а.");
        }

        byte[] payload;
        try
        {
            payload = Base64Url.Decode(encoded);
        }
        catch (Exception ex)
        {
            // Whatever the base64url decoder throws is rewrapped as FormatException, so callers
            // handle one exception type for bad links.
            throw new FormatException("Не удалось декодировать base64url-часть ссылки: " + ex.Message, ex);
        }

        return DecodeTlv(payload);
    }

    private static TtDeeplinkPayload DecodeTlv(ReadOnlySpan<byte> payload)
    {
        string? hostname = null;
        var addresses = new List<string>();
        string? username = null;
        string? password = null;
        string? customSni = null;
        // When the link has no HasIpv6 tag, IPv6 is assumed available; the other flags default to
        // false.
        bool hasIpv6 = true;
        bool skipVerification = false;
        byte[]? cert = null;
        // Http2 is the protocol used when the upstream tag is absent.
        var upstreamProtocol = TtUpstreamProtocol.Http2;
        bool antiDpi = false;
        string? clientRandomPrefix = null;
        string? name = null;
        var dnsUpstreams = new List<string>();

        // Each pass reads a tag varint, then a length varint, then that many value bytes; offset
        // always ends just past the value.
        int offset = 0;
        while (offset < payload.Length)
        {
            (ulong tag, offset) = QuicVarint.Decode(payload, offset);
            (ulong length, offset) = QuicVarint.Decode(payload, offset);
            // A declared length above int.MaxValue makes the checked cast throw OverflowException
            // instead of FormatException.
            int len = checked((int)length);
            // For example, a record declaring length 10 with only 6 bytes left fails here instead
            // of slicing out of range.
            if (offset + len > payload.Length)
            {
                throw new FormatException($"Обрезанный TLV (tag=0x{tag:X2}, ожидалось {len} байт).");
            }

            var data = payload.Slice(offset, len);
            offset += len;

            // Unknown tags are skipped.
            if (tag > 0xFF)
            {
                continue;
            }

            switch ((byte)tag)
            {
                case TagVersion:
                    // The version is itself a varint inside the value; only the decoded number is
                    // read, and any bytes after it are ignored.
                    ulong version = QuicVarint.Decode(data, 0).value;
                    if (version > CurrentVersion)
                    {
                        throw new FormatException($"Версия deeplink'а {version} новее поддерживаемой {CurrentVersion}. Обновите приложение.");
                    }
                    break;
                case TagHostname:
                    // For a repeated scalar tag the last occurrence wins, because each case
                    // overwrites its variable.
                    hostname = Encoding.UTF8.GetString(data);
                    break;
                case TagAddress:
                    // Addresses accumulate, so a repeated address tag adds entries instead of
                    // replacing them.
                    addresses.Add(Encoding.UTF8.GetString(data));
                    break;
                case TagCustomSni:
                    customSni = Encoding.UTF8.GetString(data);
                    break;
                case TagHasIpv6:
                    hasIpv6 = DecodeBool(data);
                    break;
                case TagUsername:
                    username = Encoding.UTF8.GetString(data);
                    break;
                case TagPassword:
                    password = Encoding.UTF8.GetString(data);
                    break;
                case TagSkipVerification:
                    skipVerification = DecodeBool(data);
                    break;
                case TagCertificate:
                    cert = data.ToArray();
                    break;
                case TagUpstreamProtocol:
                    if (data.Length != 1)
                    {
                        throw new FormatException("upstream_protocol должен быть 1 байтом.");
                    }
                    // Only the bytes 0x01 and 0x02 map to a protocol; any other byte is rejected
                    // instead of falling back to the default.
                    upstreamProtocol = data[0] switch
                    {
                        0x01 => TtUpstreamProtocol.Http2,
                        0x02 => TtUpstreamProtocol.Http3,
                        _ => throw new FormatException($"Неизвестный upstream_protocol: 0x{data[0]:X2}."),
                    };
                    break;
                case TagAntiDpi:
                    antiDpi = DecodeBool(data);
                    break;
                case TagClientRandomPrefix:
                    clientRandomPrefix = Encoding.UTF8.GetString(data);
                    break;
                case TagName:
                    name = Encoding.UTF8.GetString(data);
                    break;
                case TagDnsUpstreams:
                    // A repeated DNS tag replaces the whole list rather than appending to it.
                    dnsUpstreams = DecodeStringArray(data);
                    break;
            }
        }

        // Hostname and username must be non-empty, while password only has to be present, so a
        // zero-length password value is accepted.
        if (string.IsNullOrEmpty(hostname))
        {
            throw new FormatException("В deeplink'е отсутствует обязательное поле hostname.");
        }
        // At least one address tag is required, even though the hostname is already known.
        if (addresses.Count == 0)
        {
            throw new FormatException("В deeplink'е отсутствует обязательное поле addresses.");
        }
        if (string.IsNullOrEmpty(username))
        {
            throw new FormatException("В deeplink'е отсутствует обязательное поле username.");
        }
        if (password is null)
        {
            throw new FormatException("В deeplink'е отсутствует обязательное поле password.");
        }

        return new TtDeeplinkPayload(
            Hostname: hostname,
            Addresses: addresses,
            Username: username,
            Password: password,
            CustomSni: customSni,
            HasIpv6: hasIpv6,
            SkipVerification: skipVerification,
            CertificateDer: cert,
            UpstreamProtocol: upstreamProtocol,
            AntiDpi: antiDpi,
            ClientRandomPrefix: clientRandomPrefix,
            Name: name,
            DnsUpstreams: dnsUpstreams);
    }

    /// <summary>
    /// Strict one-byte encoding: zero-length or multi-byte values and any byte other than 0x00 or
    /// 0x01 are errors.
    /// </summary>
    private static bool DecodeBool(ReadOnlySpan<byte> data)
    {
        if (data.Length != 1)
        {
            throw new FormatException("Булевское TLV-значение должно быть ровно 1 байтом.");
        }
        return data[0] switch
        {
            0x00 => false,
            0x01 => true,
            _ => throw new FormatException($"Некорректный bool: 0x{data[0]:X2}."),
        };
    }

    /// <summary>
    /// The value is a run of elements, each a varint length followed by that many UTF-8 bytes. A
    /// run holding a length-3 element "abc" and a length-0 element yields ["abc", ""], and empty
    /// input yields an empty list.
    /// </summary>
    private static List<string> DecodeStringArray(ReadOnlySpan<byte> data)
    {
        var result = new List<string>();
        int offset = 0;
        while (offset < data.Length)
        {
            (ulong length, offset) = QuicVarint.Decode(data, offset);
            int len = checked((int)length);
            // Catches an element whose declared length runs past the end of this field's value,
            // even when the outer TLV was complete.
            if (offset + len > data.Length)
            {
                throw new FormatException("Обрезанный элемент String[]-поля.");
            }
            result.Add(Encoding.UTF8.GetString(data.Slice(offset, len)));
            offset += len;
        }
        return result;
    }
}
