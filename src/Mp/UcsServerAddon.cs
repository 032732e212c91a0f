/*
 * Runs a match in phases keyed by player id. A complete GameInfoPacket from the starter sets the
 * points values and triggers the start broadcast. Picks, placements and reports are gathered per
 * player, and once every connected player is in, the server broadcasts a finishing packet and
 * clears that phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SSMP.Api.Command.Server;
using SSMP.Api.Server;
using SSMP.Api.Server.Networking;
using UltimateChickenSpider.Mp.Data;

namespace UltimateChickenSpider.Mp;

/// <summary>
/// The server side of a match: starts and stops it, waits for every connected player to pick, place and
/// finish, and keeps each player's total points.
/// </summary>
public class UcsServerAddon : ServerAddon
{
    /// <summary>
    /// A single shared generator; every start and every completed round draws a fresh seed from it.
    /// </summary>
    private static readonly Random Random = new();

    private IServerApi _serverApi;
    private IServerAddonNetworkSender<PacketId> _networkSender;

    /// <summary>
    /// The running total for each player id, cleared only at start. A player with no entry counts
    /// as zero.
    /// </summary>
    private readonly Dictionary<ushort, int> _points = [];
    /// <summary>
    /// Sets, so repeated packets from one player count only once per phase.
    /// </summary>
    private readonly HashSet<ushort> _selected = [], _placed = [];
    /// <summary>
    /// The round's reports in the order they arrived, so the first win is the first entry that won.
    /// </summary>
    private readonly List<(ushort id, RoundInfoPacket info)> _results = [];
    /// <summary>
    /// Set from start until the settings arrive, and null otherwise, so any GameInfoPacket that
    /// comes later is ignored.
    /// </summary>
    private IServerPlayer _starter;
    private int _winPoints, _firstPoints, _targetPoints;

    public override void Initialize(IServerApi serverApi)
    {
        _serverApi = serverApi;
        _networkSender = serverApi.NetServer.GetNetworkSender<PacketId>(this);
        serverApi.CommandManager.RegisterCommand(new UcsCommand(this));

        var receiver = serverApi.NetServer.GetNetworkReceiver<PacketId>(this, id => id.GetData());
        receiver.RegisterPacketHandler<GameInfoPacket>(PacketId.GameInfo, HandleGameInfo);
        receiver.RegisterPacketHandler<PickObjectPacket>(PacketId.DidSelect, HandleSelect);
        receiver.RegisterPacketHandler<CursorInfoPacket>(PacketId.CursorInfo, HandleCursorInfo);
        receiver.RegisterPacketHandler<PlacePacket>(PacketId.DidPlace, HandlePlace);
        receiver.RegisterPacketHandler<RoundInfoPacket>(PacketId.RoundInfo, HandleRoundInfo);
    }

    /// <summary>
    /// Checks only the players connected now, so someone who left is not waited for; with no
    /// players it is true.
    /// </summary>
    private bool EveryoneIn(HashSet<ushort> done) => _serverApi.ServerManager.Players.All(p => done.Contains(p.Id));

    /// <summary>
    /// Clears only the progress of the current round; totals in _points survive from one round to
    /// the next.
    /// </summary>
    private void ResetRound()
    {
        _selected.Clear();
        _placed.Clear();
        _results.Clear();
    }

    /// <summary>
    /// Asks the starter's client for its settings; the match starts when they arrive.
    /// </summary>
    private void Start(IServerPlayer starter)
    {
        _points.Clear();
        ResetRound();
        _starter = starter;
        _networkSender.SendSingleData(PacketId.GameInfo, new GameInfoPacket(), starter.Id);
    }

    private void HandleGameInfo(ushort id, GameInfoPacket packet)
    {
        // Counts only the completed answer of the awaited starter. The server's own request shape,
        // another player's packet, and a second answer are all dropped.
        if (!packet.Complete || _starter?.Id != id) return;
        _winPoints = packet.WinPoints;
        _firstPoints = packet.FirstPoints;
        _targetPoints = packet.TargetPoints;
        _networkSender.BroadcastSingleData(PacketId.GameInfo, packet);
        _networkSender.BroadcastSingleData(PacketId.StartStop, new TogglePlayingPacket
        {
            Playing = true,
            Seed = Random.Next(),
            PlayerCount = _serverApi.ServerManager.Players.Count,
            Scene = _starter.CurrentScene
        });
        _starter = null;
    }

    private void HandleSelect(ushort id, PickObjectPacket packet)
    {
        _selected.Add(id);
        _networkSender.BroadcastSingleData(PacketId.DidSelect, new PickObjectPacket { Index = packet.Index });
        if (!EveryoneIn(_selected)) return;
        _selected.Clear();
        // The set was cleared before this broadcast, so the next pick phase starts empty.
        _networkSender.BroadcastSingleData(PacketId.DidSelect, new PickObjectPacket { Index = -1, FinishSelect = true });
    }

    private void HandleCursorInfo(ushort id, CursorInfoPacket packet)
    {
        // Overwrites whatever id the client sent, then relays the packet to every player except
        // the sender.
        packet.Id = id;
        _networkSender.SendSingleData(PacketId.CursorInfo, packet,
            _serverApi.ServerManager.Players.Select(p => p.Id).Where(p => p != id).ToArray());
    }

    private void HandlePlace(ushort id, PlacePacket packet)
    {
        _placed.Add(id);
        packet.Id = id;
        _networkSender.BroadcastSingleData(PacketId.DidPlace, packet);
        if (!EveryoneIn(_placed)) return;
        _placed.Clear();
        _networkSender.BroadcastSingleData(PacketId.DidPlace, new PlacePacket { FinishPlace = true });
    }

    /// <summary>
    /// Once every player has reported, winners get WinPoints and the first winner FirstPoints too.
    /// </summary>
    private void HandleRoundInfo(ushort id, RoundInfoPacket packet)
    {
        // Only a player's first report of a round counts; later ones are ignored until ResetRound.
        if (_results.All(r => r.id != id)) _results.Add((id, packet));
        if (!EveryoneIn([.. _results.Select(r => r.id)])) return;

        // Reports are in arrival order, so this is the earliest winner. With WinPoints 3 and
        // FirstPoints 2, that player gains 5, other winners gain 3 and losers gain 0. With no
        // winner, the default id 0 gives nobody a bonus, because a gain needs Won.
        var firstWinner = _results.FirstOrDefault(r => r.info.Won).id;
        var userInfo = new List<(string name, string pic, int points, string news)>();
        foreach (var player in _serverApi.ServerManager.Players)
        {
            var info = _results.First(r => r.id == player.Id).info;
            var gain = info.Won ? _winPoints + (player.Id == firstWinner ? _firstPoints : 0) : 0;
            _points.TryGetValue(player.Id, out var total);
            // Stores the new total. The news text is the gain, such as "+5", or empty when there
            // was none.
            _points[player.Id] = total += gain;
            userInfo.Add((player.Username, info.UserPfp, total, gain > 0 ? $"+{gain}" : string.Empty));
        }

        ResetRound();
        // Over is set once any total reaches or passes the target.
        _networkSender.BroadcastSingleData(PacketId.RoundComplete, new RoundCompletePacket
        {
            UserInfo = userInfo,
            Over = userInfo.Any(u => u.points >= _targetPoints),
            Seed = Random.Next(),
            PlayerCount = userInfo.Count
        });
    }

    protected override string Name => UltimateChickenSpiderPlugin.Name;
    protected override string Version => UltimateChickenSpiderPlugin.Version;

    public override bool NeedsNetwork => true;

    private class UcsCommand(UcsServerAddon addon) : IServerCommand
    {
        public string Trigger => "/ucs";
        public string[] Aliases => [];
        public bool AuthorizedOnly => true;

        /// <summary>
        /// arguments[0] is the trigger. start, stop and tp need a player, whose scene they use.
        /// </summary>
        public void Execute(ICommandSender commandSender, string[] arguments)
        {
            // A console sender has no player, so start, stop and tp fall through to the usage
            // message; extend works from anywhere.
            var player = commandSender is IPlayerCommandSender p ? addon._serverApi.ServerManager.GetPlayer(p.Id) : null;
            var sender = addon._networkSender;
            switch (arguments.ElementAtOrDefault(1))
            {
                case "start" when player != null:
                    addon.Start(player);
                    break;
                case "stop" when player != null:
                    addon.ResetRound();
                    // A TogglePlayingPacket left with Playing false; totals stay until the next
                    // start.
                    sender.BroadcastSingleData(PacketId.StartStop, new TogglePlayingPacket { Scene = player.CurrentScene });
                    break;
                // A missing or non-numeric amount falls through to the usage message. Otherwise
                // the server and every client shift the target by the same amount.
                case "extend" when int.TryParse(arguments.ElementAtOrDefault(2), out var amount):
                    addon._targetPoints += amount;
                    sender.BroadcastSingleData(PacketId.Extend, new ExtendPacket { Amount = amount });
                    break;
                case "tp" when player != null:
                    sender.BroadcastSingleData(PacketId.Teleport, new TeleportPacket { Scene = player.CurrentScene });
                    break;
                default:
                    commandSender.SendMessage("Usage: /ucs start | stop | extend <points> | tp");
                    break;
            }
        }
    }
}
