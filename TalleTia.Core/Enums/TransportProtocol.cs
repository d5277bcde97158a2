/*
 * Transport choices; Http1 is zero, so it is the type's default value.
 */
namespace TalleTia.Core.Enums;

public enum TransportProtocol
{
    Http1,
    Http2,
    Quic
}
