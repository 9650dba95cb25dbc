namespace Shared.Websocket.ByteExtensions;

/// <summary>
/// Specifies the byte order for encoding/decoding numeric types
/// </summary>
internal enum ByteOrder : byte
{
    /// <summary>
    /// Least significant byte comes first in the encoded sequence.
    /// </summary>
    LittleEndian = 0x00,
    /// <summary>
    /// Most significant byte first, the network byte order.
    /// </summary>
    BigEndian = 0x01
}
