/*
 * Names the match's packet types and maps each id to an empty payload of its class, which the
 * network receiver reads incoming data into.
 */
using SSMP.Networking.Packet;
using UltimateChickenSpider.Mp.Data;

namespace UltimateChickenSpider.Mp;

/// <summary>
/// Values follow declaration order, so adding or reordering entries changes the ids that both ends
/// use.
/// </summary>
public enum PacketId
{
    StartStop,
    CursorInfo,
    RoundComplete,
    DidSelect,
    DidPlace,
    Teleport,
    Extend,
    GameInfo,
    RoundInfo
}

public static class PacketIdExtensions
{
    /// <summary>
    /// A new, empty packet of the id's type, for the receiver to read into.
    /// </summary>
    public static IPacketData GetData(this PacketId id) => id switch
    {
        PacketId.StartStop => new TogglePlayingPacket(),
        PacketId.CursorInfo => new CursorInfoPacket(),
        PacketId.RoundComplete => new RoundCompletePacket(),
        PacketId.DidSelect => new PickObjectPacket(),
        PacketId.DidPlace => new PlacePacket(),
        PacketId.Teleport => new TeleportPacket(),
        PacketId.Extend => new ExtendPacket(),
        PacketId.GameInfo => new GameInfoPacket(),
        _ => new RoundInfoPacket()
    };
}
