// Stand-in for the multiplayer mod (SSMP.*): the addon API, packets written to bytes and read back through
// the receiver's instantiator, chat commands, and NetHost, the host's part: the local player's client and
// the server addons in one process, and other players whom the host drives (their packets fed to the
// server, what they are sent kept in Player.Received). Packets are delivered once a frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using SSMP.Api.Client;
using SSMP.Api.Client.Networking;
using SSMP.Api.Command;
using SSMP.Api.Command.Client;
using SSMP.Api.Command.Server;
using SSMP.Api.Server;
using SSMP.Api.Server.Networking;
using SSMP.Internal.Packet;
using SSMP.Networking.Packet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SSMP
{
    [BepInPlugin("ssmp", "SSMP", "1.0.0")]
    public class SsmpPlugin : BaseUnityPlugin;

    public class NetHost : MonoBehaviour
    {
        public readonly List<Player> Players = [];
        private readonly Queue<Action> _queue = new();
        internal readonly Dictionary<Type, IReceiver> ClientReceivers = [], ServerReceivers = [];
        internal ClientApi Client;
        internal ServerApi Server;
        public Player Local => Players[0];
        public ChatBox ChatBox => Client.Chat;

        /// <summary>Connects the local player, who hosts, and initialises every registered addon.</summary>
        public static NetHost Start(string localName)
        {
            var go = new GameObject("SSMP");
            DontDestroyOnLoad(go);
            var host = go.AddComponent<NetHost>();
            host.Players.Add(new Player(host, 0, localName) { IsAuthorized = true });
            host.Server = new ServerApi(host);
            host.Client = new ClientApi(host);
            foreach (var addon in ServerAddon.Registered) addon.Initialize(host.Server);
            foreach (var addon in ClientAddon.Registered) addon.Initialize(host.Client);
            return host;
        }

        /// <summary>Another player joins; its container stands in the scene it is in.</summary>
        public Player Connect(string name, string scene)
        {
            var player = new Player(this, (ushort)Players.Count, name) { CurrentScene = scene, PlayerContainer = new GameObject($"Player {name}") };
            DontDestroyOnLoad(player.PlayerContainer);
            Players.Add(player);
            Logging.Logger.Info($"{name} joined");
            return player;
        }

        public void Disconnect() => Client.RaiseDisconnect();

        /// <summary>A chat line: "/" runs the sender's client command of that name, else the server's.</summary>
        public void Chat(Player from, string line)
        {
            if (!line.StartsWith("/"))
            {
                foreach (var p in Players) p.SendMessage($"{from.Username}: {line}");
                return;
            }
            var args = line.Split([' '], StringSplitOptions.RemoveEmptyEntries);
            bool Matches(ICommand c) => c.Trigger == args[0] || c.Aliases.Contains(args[0]);
            if (from == Local && Client.Commands.FirstOrDefault(Matches) is { } clientCommand) clientCommand.Execute(args);
            else if (Server.Commands.FirstOrDefault(Matches) is not { } command) from.SendMessage($"Unknown command {args[0]}");
            else if (command.AuthorizedOnly && !from.IsAuthorized) from.SendMessage("You are not authorized to do this");
            else command.Execute(from, args);
        }

        /// <summary>A packet from a player's client to the server.</summary>
        public void Send<T>(Player from, T id, IPacketData data) where T : Enum
        {
            var bytes = Packet.Write(data);
            _queue.Enqueue(() => ServerReceivers[typeof(T)].Deliver(from.Id, Convert.ToByte(id), bytes));
        }

        internal void SendToClient<T>(Player to, T id, IPacketData data) where T : Enum
        {
            var bytes = Packet.Write(data);
            if (to == Local) _queue.Enqueue(() => ClientReceivers[typeof(T)].Deliver(0, Convert.ToByte(id), bytes));
            else to.Received.Add(ClientReceivers[typeof(T)].Read(Convert.ToByte(id), bytes));
        }

        private void Update()
        {
            Local.CurrentScene = SceneManager.GetActiveScene().name;
            while (_queue.Count > 0) _queue.Dequeue()();
        }
    }

    public class Player(NetHost host, ushort id, string username) : IServerPlayer, IClientPlayer, IPlayerCommandSender
    {
        public readonly List<IPacketData> Received = [];
        public readonly List<string> Messages = [];
        public ushort Id => id;
        public string Username => username;
        public string CurrentScene { get; set; }
        public bool IsAuthorized { get; set; }
        public GameObject PlayerContainer { get; set; }
        public bool IsInLocalScene => CurrentScene == SceneManager.GetActiveScene().name;

        public void SendMessage(string message)
        {
            if (this == host.Local) host.ChatBox.AddMessage(message);
            else Messages.Add(message);
        }
    }

    public class ChatBox : IChatBox
    {
        public readonly List<string> Messages = [];

        public void AddMessage(string message)
        {
            Messages.Add(message);
            Console.WriteLine($"[Chat] {message}");
        }
    }

    internal interface IReceiver
    {
        IPacketData Read(byte id, byte[] bytes);
        void Deliver(ushort from, byte id, byte[] bytes);
    }

    internal class Receiver<T>(Func<T, IPacketData> instantiator) : IReceiver, IClientAddonNetworkReceiver<T>,
        IServerAddonNetworkReceiver<T> where T : Enum
    {
        private readonly Dictionary<byte, Action<ushort, IPacketData>> _handlers = [];

        public IPacketData Read(byte id, byte[] bytes)
        {
            var data = instantiator((T)Enum.ToObject(typeof(T), id));
            data.ReadData(new Packet(bytes));
            return data;
        }

        public void Deliver(ushort from, byte id, byte[] bytes)
        {
            if (_handlers.TryGetValue(id, out var handler)) handler(from, Read(id, bytes));
        }

        public void RegisterPacketHandler<TData>(T id, Action<TData> handler) where TData : IPacketData =>
            _handlers[Convert.ToByte(id)] = (_, data) => handler((TData)data);

        public void RegisterPacketHandler<TData>(T id, GenericServerPacketHandler<TData> handler) where TData : IPacketData =>
            _handlers[Convert.ToByte(id)] = (from, data) => handler(from, (TData)data);
    }

    internal class ClientApi(NetHost host) : IClientApi, INetClient, IClientCommandManager, IUiManager, IClientManager
    {
        internal readonly List<IClientCommand> Commands = [];
        internal readonly ChatBox Chat = new();
        public INetClient NetClient => this;
        public IClientCommandManager CommandManager => this;
        public IUiManager UiManager => this;
        public IClientManager ClientManager => this;
        public IChatBox ChatBox => Chat;
        public IEnumerable<IClientPlayer> Players => host.Players.Where(p => p != host.Local);
        public event Action DisconnectEvent;

        internal void RaiseDisconnect() => DisconnectEvent?.Invoke();
        public void RegisterCommand(IClientCommand command) => Commands.Add(command);

        public IClientAddonNetworkSender<T> GetNetworkSender<T>(ClientAddon addon) where T : Enum => new ClientSender<T>(host);

        public IClientAddonNetworkReceiver<T> GetNetworkReceiver<T>(ClientAddon addon, Func<T, IPacketData> instantiator) where T : Enum =>
            (Receiver<T>)(host.ClientReceivers[typeof(T)] = new Receiver<T>(instantiator));
    }

    internal class ClientSender<T>(NetHost host) : IClientAddonNetworkSender<T> where T : Enum
    {
        public void SendSingleData(T id, IPacketData data) => host.Send(host.Local, id, data);
    }

    internal class ServerApi(NetHost host) : IServerApi, IServerManager, INetServer, IServerCommandManager
    {
        internal readonly List<IServerCommand> Commands = [];
        public IServerManager ServerManager => this;
        public IServerCommandManager CommandManager => this;
        public INetServer NetServer => this;
        public IReadOnlyCollection<IServerPlayer> Players => host.Players.ToList();

        public IServerPlayer GetPlayer(ushort id) => host.Players.FirstOrDefault(p => p.Id == id);
        public void SendMessage(ushort id, string message) => host.Players.FirstOrDefault(p => p.Id == id)?.SendMessage(message);
        public void BroadcastMessage(string message) => host.Players.ForEach(p => p.SendMessage(message));
        public void RegisterCommand(IServerCommand command) => Commands.Add(command);

        public IServerAddonNetworkSender<T> GetNetworkSender<T>(ServerAddon addon) where T : Enum => new ServerSender<T>(host);

        public IServerAddonNetworkReceiver<T> GetNetworkReceiver<T>(ServerAddon addon, Func<T, IPacketData> instantiator) where T : Enum =>
            (Receiver<T>)(host.ServerReceivers[typeof(T)] = new Receiver<T>(instantiator));
    }

    internal class ServerSender<T>(NetHost host) : IServerAddonNetworkSender<T> where T : Enum
    {
        public void SendSingleData(T id, IPacketData data, ushort playerId) => SendSingleData(id, data, [playerId]);

        public void SendSingleData(T id, IPacketData data, params ushort[] playerIds)
        {
            foreach (var player in host.Players.Where(p => playerIds.Contains(p.Id))) host.SendToClient(player, id, data);
        }

        public void BroadcastSingleData(T id, IPacketData data) => host.Players.ForEach(p => host.SendToClient(p, id, data));
    }
}

namespace SSMP.Logging
{
    public static class Logger
    {
        public static void Info(string message) => Console.WriteLine($"[SSMP] {message}");
    }
}

namespace SSMP.Networking.Packet
{
    public interface IPacket
    {
        void Write(bool value);
        void Write(byte value);
        void Write(ushort value);
        void Write(int value);
        void Write(float value);
        void Write(string value);
        bool ReadBool();
        byte ReadByte();
        ushort ReadUShort();
        int ReadInt();
        float ReadFloat();
        string ReadString();
    }

    public interface IPacketData
    {
        /// <summary>
        /// IsReliable and DropReliableDataIfNewerExists are never read in this stub: every packet
        /// arrives once and in order. The mod's real network may lose unreliable data, and it
        /// resends reliable data until the data is acknowledged.
        /// </summary>
        bool IsReliable { get; }
        bool DropReliableDataIfNewerExists { get; }
        void WriteData(IPacket packet);
        void ReadData(IPacket packet);
    }
}

namespace SSMP.Internal.Packet
{
    /// <summary>Bytes in the order written; a string is its UTF-8 length then its bytes.</summary>
    public class Packet : Networking.Packet.IPacket
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;

        public Packet(byte[] bytes = null)
        {
            _stream = bytes == null ? new MemoryStream() : new MemoryStream(bytes);
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
            _reader = new BinaryReader(_stream, Encoding.UTF8);
        }

        public static byte[] Write(Networking.Packet.IPacketData data)
        {
            var packet = new Packet();
            data.WriteData(packet);
            return packet._stream.ToArray();
        }

        public void Write(bool value) => _writer.Write(value);
        public void Write(byte value) => _writer.Write(value);
        public void Write(ushort value) => _writer.Write(value);
        public void Write(int value) => _writer.Write(value);
        public void Write(float value) => _writer.Write(value);
        public void Write(string value) => _writer.Write(value);
        public bool ReadBool() => _reader.ReadBoolean();
        public byte ReadByte() => _reader.ReadByte();
        public ushort ReadUShort() => _reader.ReadUInt16();
        public int ReadInt() => _reader.ReadInt32();
        public float ReadFloat() => _reader.ReadSingle();
        public string ReadString() => _reader.ReadString();
    }
}

namespace SSMP.Api.Command
{
    public interface ICommand
    {
        string Trigger { get; }
        string[] Aliases { get; }
    }
}

namespace SSMP.Api.Command.Client
{
    public interface IClientCommand : ICommand
    {
        void Execute(string[] arguments);
    }

    public interface IClientCommandManager
    {
        void RegisterCommand(IClientCommand command);
    }
}

namespace SSMP.Api.Command.Server
{
    public interface ICommandSender
    {
        void SendMessage(string message);
    }

    public interface IPlayerCommandSender : ICommandSender
    {
        ushort Id { get; }
    }

    /// <summary>Executed with the whole line split at spaces, the trigger first.</summary>
    public interface IServerCommand : ICommand
    {
        bool AuthorizedOnly { get; }
        void Execute(ICommandSender commandSender, string[] arguments);
    }

    public interface IServerCommandManager
    {
        void RegisterCommand(IServerCommand command);
    }
}

namespace SSMP.Api.Client
{
    public abstract class ClientAddon
    {
        internal static readonly List<ClientAddon> Registered = [];
        public static void RegisterAddon(ClientAddon addon) => Registered.Add(addon);
        public abstract uint ApiVersion { get; }
        public abstract bool NeedsNetwork { get; }
        protected abstract string Name { get; }
        protected abstract string Version { get; }
        public abstract void Initialize(IClientApi clientApi);
    }

    public interface IClientApi
    {
        INetClient NetClient { get; }
        IClientCommandManager CommandManager { get; }
        IUiManager UiManager { get; }
        IClientManager ClientManager { get; }
    }

    public interface IUiManager
    {
        IChatBox ChatBox { get; }
    }

    public interface IChatBox
    {
        void AddMessage(string message);
    }

    public interface IClientManager
    {
        IEnumerable<IClientPlayer> Players { get; }
        event Action DisconnectEvent;
    }

    public interface IClientPlayer
    {
        bool IsInLocalScene { get; }
        GameObject PlayerContainer { get; }
    }
}

namespace SSMP.Api.Client.Networking
{
    public interface INetClient
    {
        IClientAddonNetworkSender<T> GetNetworkSender<T>(ClientAddon addon) where T : Enum;
        IClientAddonNetworkReceiver<T> GetNetworkReceiver<T>(ClientAddon addon, Func<T, IPacketData> instantiator) where T : Enum;
    }

    public interface IClientAddonNetworkSender<T> where T : Enum
    {
        void SendSingleData(T packetId, IPacketData packetData);
    }

    public interface IClientAddonNetworkReceiver<T> where T : Enum
    {
        void RegisterPacketHandler<TData>(T packetId, Action<TData> handler) where TData : IPacketData;
    }
}

namespace SSMP.Api.Server
{
    public abstract class ServerAddon
    {
        internal static readonly List<ServerAddon> Registered = [];
        public static void RegisterAddon(ServerAddon addon) => Registered.Add(addon);
        public abstract bool NeedsNetwork { get; }
        protected abstract string Name { get; }
        protected abstract string Version { get; }
        public abstract void Initialize(IServerApi serverApi);
    }

    public interface IServerApi
    {
        IServerManager ServerManager { get; }
        IServerCommandManager CommandManager { get; }
        INetServer NetServer { get; }
    }

    public interface IServerManager
    {
        IReadOnlyCollection<IServerPlayer> Players { get; }
        IServerPlayer GetPlayer(ushort id);
        void SendMessage(ushort id, string message);
        void BroadcastMessage(string message);
    }

    public interface IServerPlayer
    {
        ushort Id { get; }
        string Username { get; }
        string CurrentScene { get; }
        bool IsAuthorized { get; }
    }
}

namespace SSMP.Api.Server.Networking
{
    public delegate void GenericServerPacketHandler<in TData>(ushort id, TData packetData) where TData : IPacketData;

    public interface INetServer
    {
        IServerAddonNetworkSender<T> GetNetworkSender<T>(ServerAddon addon) where T : Enum;
        IServerAddonNetworkReceiver<T> GetNetworkReceiver<T>(ServerAddon addon, Func<T, IPacketData> instantiator) where T : Enum;
    }

    public interface IServerAddonNetworkSender<T> where T : Enum
    {
        void SendSingleData(T packetId, IPacketData packetData, ushort playerId);
        void SendSingleData(T packetId, IPacketData packetData, params ushort[] playerIds);
        void BroadcastSingleData(T packetId, IPacketData packetData);
    }

    public interface IServerAddonNetworkReceiver<T> where T : Enum
    {
        void RegisterPacketHandler<TData>(T packetId, GenericServerPacketHandler<TData> handler) where TData : IPacketData;
    }
}
