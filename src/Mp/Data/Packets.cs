/*
 * Defines the payload classes of the match's packets. Each class has a WriteData and a ReadData
 * that must handle the same fields in the same order and with the same types, because the packet
 * carries no field names. Senders fill the fields and call WriteData. Receivers start from an
 * empty instance and call ReadData, which overwrites every field. A null string therefore comes
 * back as an empty string.
 */
using System.Collections.Generic;
using SSMP.Networking.Packet;

namespace UltimateChickenSpider.Mp.Data;

/// <summary>
/// Every UCS packet is reliable. Strings that may be unset travel as empty strings.
/// </summary>
public abstract class UcsPacket : IPacketData
{
    public bool IsReliable => true;
    /// <summary>
    /// Older reliable data is kept even when newer data exists, so every pick, placement and report
    /// goes through and none replaces another.
    /// </summary>
    public bool DropReliableDataIfNewerExists => false;
    public abstract void WriteData(IPacket packet);
    public abstract void ReadData(IPacket packet);
}

/// <summary>
/// With Playing true and a seed, player count and scene set, it starts a match. The server's stop
/// sends it with only Scene set, so Playing is false.
/// </summary>
public class TogglePlayingPacket : UcsPacket
{
    public bool Playing;
    public int Seed, PlayerCount;
    public string Scene;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Playing);
        packet.Write(Seed);
        packet.Write(PlayerCount);
        packet.Write(Scene ?? string.Empty);
    }

    public override void ReadData(IPacket packet)
    {
        Playing = packet.ReadBool();
        Seed = packet.ReadInt();
        PlayerCount = packet.ReadInt();
        Scene = packet.ReadString();
    }
}

public class CursorInfoPacket : UcsPacket
{
    /// <summary>
    /// The sender's player id, stamped by the server.
    /// </summary>
    public ushort Id;
    public string ObjectID;
    public float Rotation;
    public (float, float, float) Pos, Scale;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Id);
        packet.Write(ObjectID ?? string.Empty);
        packet.Write(Rotation);
        // Writes position x, y, z and then scale x, y, z, the same order in which ReadData
        // rebuilds the two tuples.
        foreach (var v in new[] { Pos.Item1, Pos.Item2, Pos.Item3, Scale.Item1, Scale.Item2, Scale.Item3 }) packet.Write(v);
    }

    public override void ReadData(IPacket packet)
    {
        Id = packet.ReadUShort();
        ObjectID = packet.ReadString();
        Rotation = packet.ReadFloat();
        // Tuple elements are evaluated left to right, so the three reads fill Item1, Item2 and
        // Item3 in the order they were written.
        Pos = (packet.ReadFloat(), packet.ReadFloat(), packet.ReadFloat());
        Scale = (packet.ReadFloat(), packet.ReadFloat(), packet.ReadFloat());
    }
}

/// <summary>
/// The server's tally once every player has reported: one entry per player, plus whether the match
/// is over and the seed and player count for the next round.
/// </summary>
public class RoundCompletePacket : UcsPacket
{
    public List<(string name, string pic, int points, string news)> UserInfo = [];
    public bool Over;
    public int Seed, PlayerCount;

    public override void WriteData(IPacket packet)
    {
        // The count goes first so the reader knows how many four-field entries follow.
        packet.Write(UserInfo.Count);
        foreach (var (name, pic, points, news) in UserInfo)
        {
            packet.Write(name);
            packet.Write(pic);
            packet.Write(points);
            packet.Write(news);
        }
        packet.Write(Over);
        packet.Write(Seed);
        packet.Write(PlayerCount);
    }

    public override void ReadData(IPacket packet)
    {
        // Starts from a new list so that reading into a reused instance doesn't append to old
        // entries; a count of zero or below leaves it empty.
        UserInfo = [];
        for (var count = packet.ReadInt(); count > 0; count--)
            UserInfo.Add((packet.ReadString(), packet.ReadString(), packet.ReadInt(), packet.ReadString()));
        Over = packet.ReadBool();
        Seed = packet.ReadInt();
        PlayerCount = packet.ReadInt();
    }
}

/// <summary>
/// The server echoes each pick with only its Index. Once everyone has picked, it sends Index -1
/// with FinishSelect set.
/// </summary>
public class PickObjectPacket : UcsPacket
{
    public int Index;
    public bool FinishSelect;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Index);
        packet.Write(FinishSelect);
    }

    public override void ReadData(IPacket packet)
    {
        Index = packet.ReadInt();
        FinishSelect = packet.ReadBool();
    }
}

public class PlacePacket : UcsPacket
{
    /// <summary>
    /// The placement as JSON, or the erased placement's ID; empty when the packet only finishes placing.
    /// </summary>
    public string Data;
    public bool IsErase, FinishPlace;
    /// <summary>
    /// The server stamps this with the placing player's id before broadcasting the packet.
    /// </summary>
    public ushort Id;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Data ?? string.Empty);
        packet.Write(IsErase);
        packet.Write(Id);
        packet.Write(FinishPlace);
    }

    public override void ReadData(IPacket packet)
    {
        Data = packet.ReadString();
        IsErase = packet.ReadBool();
        Id = packet.ReadUShort();
        FinishPlace = packet.ReadBool();
    }
}

public class TeleportPacket : UcsPacket
{
    public string Scene;

    public override void WriteData(IPacket packet) => packet.Write(Scene ?? string.Empty);
    public override void ReadData(IPacket packet) => Scene = packet.ReadString();
}

/// <summary>
/// Points added to the target by the extend command. Any int is accepted, so the amount may be
/// negative.
/// </summary>
public class ExtendPacket : UcsPacket
{
    public int Amount;

    public override void WriteData(IPacket packet) => packet.Write(Amount);
    public override void ReadData(IPacket packet) => Amount = packet.ReadInt();
}

public class GameInfoPacket : UcsPacket
{
    /// <summary>
    /// Unset in the server's request; set in the answer and in the settings every client adopts.
    /// </summary>
    public bool Complete;
    public string Config;
    /// <summary>
    /// Points for a win, extra points for the round's first winner, and the total at which the
    /// match ends.
    /// </summary>
    public int WinPoints, FirstPoints, TargetPoints;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Complete);
        packet.Write(Config ?? string.Empty);
        packet.Write(WinPoints);
        packet.Write(FirstPoints);
        packet.Write(TargetPoints);
    }

    public override void ReadData(IPacket packet)
    {
        Complete = packet.ReadBool();
        Config = packet.ReadString();
        WinPoints = packet.ReadInt();
        FirstPoints = packet.ReadInt();
        TargetPoints = packet.ReadInt();
    }
}

/// <summary>
/// One player's end-of-round report; the server copies UserPfp into that player's
/// RoundCompletePacket entry.
/// </summary>
public class RoundInfoPacket : UcsPacket
{
    public bool Won;
    public string UserPfp;

    public override void WriteData(IPacket packet)
    {
        packet.Write(Won);
        packet.Write(UserPfp ?? string.Empty);
    }

    public override void ReadData(IPacket packet)
    {
        Won = packet.ReadBool();
        UserPfp = packet.ReadString();
    }
}
