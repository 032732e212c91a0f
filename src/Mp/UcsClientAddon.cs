/*
 * Connects the mod's shared editing game to the multiplayer client API. Initialize registers a
 * handler for each incoming PacketId, and the static send methods push local selections,
 * placements, cursor moves and round results out through the same sender. Incoming packets change
 * static state shared with UcsEditManager, UcsEditorUI, UcsConfig and PlayerData, and most then
 * move the player with GoToScene. Timed sequences, such as showing round results or ending the
 * placing phase, run as coroutines on the plugin instance. Initialize must run before any static
 * method here, because ClientApi and _networkSender are assigned only there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Architect.Editor;
using Architect.Events.Blocks;
using Architect.Placements;
using Architect.Sharer.States;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SSMP.Api.Client;
using SSMP.Api.Client.Networking;
using SSMP.Api.Command;
using SSMP.Api.Command.Client;
using SSMP.Internal.Packet;
using SSMP.Networking.Packet;
using UltimateChickenSpider.Mp.Data;
using UnityEngine;
using Architect.Editor.Scripting;
using Architect.Placements.Placers;
using SSMP.Logging;
using UnityEngine.SceneManagement;

namespace UltimateChickenSpider.Mp;

public class UcsClientAddon : ClientAddon
{
    /// <summary>
    /// Null until Initialize runs; the spectate methods read the player list through it.
    /// </summary>
    public static IClientApi ClientApi;
    
    /// <summary>
    /// Null until Initialize runs, so any Send or Do call made earlier fails.
    /// </summary>
    private static IClientAddonNetworkSender<PacketId> _networkSender;
    /// <summary>
    /// One converter is shared by DoPlace and HandlePlace, so the placement JSON a client sends is
    /// read back in the same format.
    /// </summary>
    private static readonly ObjectPlacement.ObjectPlacementConverter PlacementConverter = new();

    public override uint ApiVersion => 1;

    public override void Initialize(IClientApi clientApi)
    {
        ClientApi = clientApi;
        _networkSender = clientApi.NetClient.GetNetworkSender<PacketId>(this);
        clientApi.CommandManager.RegisterCommand(new DumpCommand());

        // The receiver turns each PacketId into an empty packet instance of the matching type
        // through GetData before the data is read into it.
        IClientAddonNetworkReceiver<PacketId> receiver =
            clientApi.NetClient.GetNetworkReceiver<PacketId>(this, id => id.GetData());

        receiver.RegisterPacketHandler<TogglePlayingPacket>(PacketId.StartStop, HandlePlayToggle);
        // Cursor updates run as coroutines on the plugin instance rather than inside the handler.
        receiver.RegisterPacketHandler(PacketId.CursorInfo, (CursorInfoPacket data) => UltimateChickenSpiderPlugin.Instance.StartCoroutine(UcsEditorUI.UpdateForeignCursor(data)));
        receiver.RegisterPacketHandler<RoundCompletePacket>(PacketId.RoundComplete, HandleRoundComplete);
        receiver.RegisterPacketHandler<PickObjectPacket>(PacketId.DidSelect, HandlePickObject);
        receiver.RegisterPacketHandler<PlacePacket>(PacketId.DidPlace, HandlePlace);
        receiver.RegisterPacketHandler<TeleportPacket>(PacketId.Teleport, HandleTeleport);
        // The amount is added to the current game's target, so repeated extends add up; personal
        // settings are left as they are.
        receiver.RegisterPacketHandler<ExtendPacket>(PacketId.Extend, packet =>
        {
            UcsConfig.CurrentSettings.targetPoints += packet.Amount;
            clientApi.UiManager.ChatBox.AddMessage($"Extending game by {packet.Amount} points");
        });

        // A packet with Complete unset is a request, answered with this client's personal settings
        // and Complete set. A packet with Complete set carries the settings every client adopts.
        // The assignments rely on UcsConfig's string conversion operators.
        receiver.RegisterPacketHandler<GameInfoPacket>(PacketId.GameInfo, packet =>
        {
            if (packet.Complete)
            {
                UcsConfig.CurrentSettings = packet.Config;
                return;
            }
            
            packet.Config = UcsConfig.PersonalSettings;
            packet.WinPoints = UcsConfig.PersonalSettings.winPoints;
            packet.FirstPoints = UcsConfig.PersonalSettings.firstPoints;
            packet.TargetPoints = UcsConfig.PersonalSettings.targetPoints;
            packet.Complete = true;
            _networkSender.SendSingleData(PacketId.GameInfo, packet);
        });
        
        // On disconnect this clears the same flags as StopPlaying and also hides the info and
        // selection panels.
        clientApi.ClientManager.DisconnectEvent += () =>
        {
            UcsEditorUI.HideForeignCursors();
            UcsEditorUI.HideInfo();
            UcsEditorUI.HideSelect();

            UcsEditManager.IsPlaying = false;
            UcsEditManager.RoundOver = false;
            UcsEditManager.IsEditing = false;
            UcsEditManager.OpenEditor = false;
            PlayerData.instance.disablePause = false;
        };
    }

    public static void Send(int index)
    {
        _networkSender.SendSingleData(PacketId.DidSelect, new PickObjectPacket { Index = index });
    }

    public static void SendCursorInfo(string objectId, float rot, Vector3 pos, Vector3 scale)
    {
        _networkSender.SendSingleData(PacketId.CursorInfo, new CursorInfoPacket
        {
            ObjectID = objectId,
            Rotation = rot,
            Pos = (pos.x, pos.y, pos.z),
            Scale = (scale.x, scale.y, scale.z)
        });
    }

    private static void StopPlaying()
    {
        UcsEditorUI.HideForeignCursors();
        UcsEditManager.IsPlaying = false;
        UcsEditManager.RoundOver = false;
        UcsEditManager.IsEditing = false;
        UcsEditManager.OpenEditor = false;
        PlayerData.instance.disablePause = false;
    }

    private static void HandlePlayToggle(TogglePlayingPacket data)
    {
        // Every toggle, whether starting or stopping, replaces CurrentEdits with empty lists, so
        // placements from the previous game are dropped.
        UcsEditManager.CurrentEdits =
            new LevelData(new List<ObjectPlacement>(), new List<(int, int)>(), new List<ScriptBlock>(), new List<Comment>());
        
        if (data.Playing)
        {
            UcsEditorUI.HideForeignCursors();
            // Starting resets the base editor's scale and switches it off, then puts the shared
            // editor into editing with OpenEditor set.
            EditManager.CurrentScale = 1;
            EditManager.IsEditing = false;
            UcsEditManager.RoundOver = false; 
            UcsEditManager.IsEditing = true;
            UcsEditManager.IsPlaying = true;
            UcsEditManager.OpenEditor = true;
        }
        else
        {
            StopPlaying();
        }

        // Seed and player count are copied in both branches, before the scene change.
        UcsEditorUI.Seed = data.Seed;
        UcsEditorUI.PlayerCount = data.PlayerCount;
        
        UcsEditManager.GoToScene(data.Scene);
    }

    private static void HandleRoundComplete(RoundCompletePacket data)
    {
        UltimateChickenSpiderPlugin.Instance.StartCoroutine(DoRoundComplete(data));
    }

    /// <summary>
    /// Timeline: unpause if paused, block pausing, wait 2 s, show results, then wait 10 s if the
    /// game is over or 6 s otherwise, hide them and wait 1 s more. That is 13 s from start to scene
    /// change for a finished game and 9 s between rounds.
    /// </summary>
    private static IEnumerator DoRoundComplete(RoundCompletePacket data)
    {
        if (GameManager.instance.isPaused) yield return GameManager.instance.PauseGameToggle(false);
        
        PlayerData.instance.disablePause = true;
        yield return new WaitForSeconds(2);

        UcsEditorUI.ShowInfo(data.UserInfo);

        yield return new WaitForSeconds(data.Over ? 10 : 6);
        UcsEditorUI.HideInfo();

        yield return new WaitForSeconds(1);

        // A finished game leaves play mode; otherwise the next round's seed and player count are
        // stored and editing reopens.
        if (data.Over) StopPlaying();
        else
        {
            UcsEditorUI.Seed = data.Seed;
            UcsEditorUI.PlayerCount = data.PlayerCount;
            UcsEditManager.IsEditing = true;
            UcsEditManager.OpenEditor = true;
        }

        // Both branches reload the current scene by name.
        UcsEditManager.GoToScene(GameManager.instance.sceneName);
    }

    private static void HandlePickObject(PickObjectPacket data)
    {
        // An index of -1 means there is nothing to select; FinishSelect can arrive in the same
        // packet with or without a selection.
        if(data.Index != -1)
            UcsEditorUI.Select(data.Index);
        
        if(data.FinishSelect)
            UcsEditorUI.FinishSelect();
    }

    private static void HandleTeleport(TeleportPacket data)
    {
        UcsEditManager.GoToScene(data.Scene);
    }

    private static void HandlePlace(PlacePacket data)
    {
        // Empty or whitespace Data skips both erase and place, but FinishPlace below is still
        // handled.
        if (!data.Data.IsNullOrWhiteSpace())
        {
            if (data.IsErase)
            {
                // An erase finds the placement by ID in CurrentEdits; an unknown ID changes
                // nothing.
                ObjectPlacement objectPlacement =
                    UcsEditManager.CurrentEdits.Placements.FirstOrDefault(o => o.ID == data.Data);

                if (objectPlacement != null)
                {
                    objectPlacement.Destroy();
                    UcsEditManager.CurrentEdits.Placements.Remove(objectPlacement);
                }
            }
            else
            {
                var placement = JsonConvert.DeserializeObject<ObjectPlacement>(data.Data, PlacementConverter);

                // A new placement is built as a ghost and recorded in CurrentEdits, so a later
                // erase can find it by ID.
                placement.PlaceGhost(default, true);
                UcsEditManager.CurrentEdits.Placements.Add(placement);
            }

            // The sender's cursor is hidden once their action arrives.
            UcsEditorUI.HideForeignCursor(data.Id);
        }

        if(data.FinishPlace)
        {
            UltimateChickenSpiderPlugin.Instance.StartCoroutine(StopEditing());
        }
    }
    
    /// <summary>
    /// Waits one second, then leaves editing and reloads the current scene.
    /// </summary>
    private static IEnumerator StopEditing()
    {
        yield return new WaitForSeconds(1);
        
        UcsEditManager.IsEditing = false;
        UcsEditManager.GoToScene(GameManager.instance.sceneName);
    }
    
    public static void DoPlace(ObjectPlacement placement)
    {
        _networkSender.SendSingleData(PacketId.DidPlace, new PlacePacket
        {
            Data = JsonConvert.SerializeObject(placement, PlacementConverter)
        });
    }

    public static void DoErase(ObjectPlacement placement)
    {
        // Erases share the DidPlace id and send only the placement ID, flagged with IsErase.
        _networkSender.SendSingleData(PacketId.DidPlace, new PlacePacket
        {
            IsErase = true,
            Data = placement.ID
        });
    }

    public static void SendRoundInfo(bool won)
    {
        _networkSender.SendSingleData(PacketId.RoundInfo, new RoundInfoPacket
        {
            Won = won,
            UserPfp = Account.CurrentUserInfo?.PfpUrl ?? string.Empty
        });
    }

    /// <summary>
    /// Position among eligible spectate targets; it is kept between calls.
    /// </summary>
    private static int _playerIndex = 0;

    /// <summary>
    /// Eligible players are in the local scene, have a container and are below Y 999999. With three
    /// eligible, max is 2: index 2 plus 1 wraps to 0, and 0 minus 1 wraps to 2. With none eligible,
    /// max is -1 and the index settles at -1.
    /// </summary>
    public static void MoveSpectate(int amount)
    {
        _playerIndex += amount;

        int max = ClientApi.ClientManager.Players.Count(p =>
                      p.IsInLocalScene && p.PlayerContainer && p.PlayerContainer.transform.GetPositionY() < 999999) - 1;
        
        if (_playerIndex < 0) _playerIndex = max;
        if (_playerIndex > max) _playerIndex = 0;
    }

    /// <summary>
    /// Scans eligible players in order and returns the one at _playerIndex. If fewer are eligible,
    /// it lowers the index by one and scans again. With two eligible and index 3, it returns the
    /// second player and leaves the index at 1. If the index falls below zero, it returns
    /// UcsObjects.StartPos. A negative starting index returns the first eligible player.
    /// </summary>
    public static Vector3 GetSpectatePos()
    {
        do
        {
            int i = 0;
            foreach (IClientPlayer player in ClientApi.ClientManager.Players)
            {
                if (player.IsInLocalScene && player.PlayerContainer &&
                    player.PlayerContainer.transform.GetPositionY() < 999999)
                {
                    if (i >= _playerIndex) return player.PlayerContainer.transform.position;
                    i++;
                }
            }

            _playerIndex -= 1;

        } while (_playerIndex >= 0);

        return UcsObjects.StartPos;
    }
    
    protected override string Name => UltimateChickenSpiderPlugin.Name;
    protected override string Version => UltimateChickenSpiderPlugin.Version;
    
    public override bool NeedsNetwork => true;
    
    /// <summary>
    /// /ucsdump writes CurrentEdits as JSON under persistentDataPath/UCS, in a folder named by
    /// local time and a file named after the current scene.
    /// </summary>
    public class DumpCommand : IClientCommand
    {
        public string Trigger => "/ucsdump";
        public string[] Aliases => Array.Empty<string>();

        public void Execute(string[] arguments)
        {
            var dataPath = Path.GetFullPath(Application.persistentDataPath + "/UCS/");
            Directory.CreateDirectory(dataPath);

            // The timestamp goes down to the second, so two dumps from the same scene in the same
            // second write the same file and the second one overwrites the first.
            var time = DateTime.Now.ToString("yy-MM-dd-HH-mm-ss");
            var dumpPath = dataPath + time + "/";
            Directory.CreateDirectory(dumpPath);

            File.WriteAllText(dumpPath + GameManager.instance.sceneName + ".architect.json",
                JsonConvert.SerializeObject(UcsEditManager.CurrentEdits));
        }
    }
}
