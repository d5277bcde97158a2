/*
 * Enum with two values, one for HTTP/2 and one for HTTP/3.
 */
namespace TalleTia.Infrastructure.Services.Deeplink;

internal enum TtUpstreamProtocol
{
    Http2,
    Http3,
}
