using System;
using System.IO;
using System.Linq;
using Architect.Objects.Placeable;
using Architect.Placements;
using Architect.Placements.Placers;
using Architect.Sharer.States;
using BepInEx;
using Newtonsoft.Json;
using SSMP;
using UltimateChickenSpider;
using UltimateChickenSpider.Mp;
using UltimateChickenSpider.Mp.Data;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One stand-in game for all tests, as the host runs it: a user's settings file, the loader, a saved level
/// (start at x 0, end at x 12), and Ada (local, hosting) with Bob and Carol in her scene.
/// </summary>
public static class World
{
    public const string Scene = "Arena_01";
    public static NetHost Net;
    public static Player Bob, Carol;
    public static Player[] Others => [Bob, Carol];
    public static readonly string Picture = new Uri(Path.GetFullPath("box.png")).AbsoluteUri;

    public static void Boot()
    {
        if (Net != null)
        {
            // Long enough for a round's score sequence to run out.
            if (UcsEditManager.IsPlaying) Say("/ucs stop");
            Engine.Run(14);
            foreach (var p in Others) p.Received.Clear();
            Net.ChatBox.Messages.Clear();
            Engine.Errors.Clear();
            return;
        }
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ucs-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, UltimateChickenSpiderPlugin.Id + ".cfg"),
            "[Options]\nDeathType = Hazard\nTargetPoints = 30\nWinPoints = 7\nFirstPoints = 3\n");
        Chainloader.Load(typeof(UltimateChickenSpiderPlugin).Assembly, typeof(GameManager).Assembly);
        LevelLoader.Save(Scene, new LevelData([Placement("ucs_start", 0, 0), Placement("ucs_end", 12, 0)], [], [], []));
        GameManager.Boot(Scene);
        Account.CurrentUserInfo = new() { PfpUrl = Picture };
        Net = NetHost.Start("Ada");
        Bob = Net.Connect("Bob", Scene);
        Carol = Net.Connect("Carol", Scene);
        Bob.PlayerContainer.transform.position = new(3, 1, 0);
        Carol.PlayerContainer.transform.position = new(5, 1, 0);
        Engine.Run(1);
    }

    public static ObjectPlacement Placement(string objectId, float x, float y, string id = null) =>
        PlaceableObject.RegisteredObjects[objectId].PreparePlacement(new(x, y, 0), id, out _);

    public static string Json(ObjectPlacement p) => JsonConvert.SerializeObject(p, new ObjectPlacement.ObjectPlacementConverter());

    public static void Say(string line) => Net.Chat(Net.Local, line);

    public static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Engine.Frame();
        Input.SetKey(key, false);
        Engine.Frame();
    }

    public static void RunUntil(Func<bool> done, float seconds = 30)
    {
        for (var t = 0f; t < seconds && !done(); t += 1 / 60f) Engine.Frame();
        Assert.True(done());
    }

    public static UcsEditorUI.ImageSelector[] Slots() => Enumerable.Range(0, 15).Select(i => GameObject.Find($"Object {i}"))
        .Where(s => s).Select(s => s.GetComponent<UcsEditorUI.ImageSelector>()).ToArray();

    /// <summary>Opens the pick screen for a seed and player count, as a scene init does; returns its slots.</summary>
    public static (int index, string name)[] Open(int seed, int players)
    {
        UcsEditorUI.Seed = seed;
        UcsEditorUI.PlayerCount = players;
        UcsEditorUI.DoOpen();
        Engine.Run(.1f);
        return Slots().Select(s => (s.index, s.Target.GetName())).ToArray();
    }

    public static T Last<T>(Player p) => p.Received.OfType<T>().LastOrDefault();

    /// <summary>Screen point over a world point, through the camera as it stands.</summary>
    public static void MouseAt(float x, float y)
    {
        var cam = GameManager.instance.cameraCtrl.position;
        Input.mousePosition = new(Screen.width / 2f + (x - cam.x) * 50, Screen.height / 2f + (y - cam.y) * 50, 0);
        Engine.Frame();
    }

    /// <summary>/ucs start, then waits out the slots' intro.</summary>
    public static void Start()
    {
        Say("/ucs start");
        RunUntil(() => Slots().Length > 0);
        Engine.Run(1.1f);
    }

    public static void Pick(UcsEditorUI.ImageSelector slot)
    {
        Input.mousePosition = slot.transform.position;
        Press(KeyCode.Mouse0);
    }

    public static void OthersPick(UcsEditorUI.ImageSelector mine)
    {
        foreach (var (p, slot) in Others.Zip(Slots().Where(s => s != mine)))
            Net.Send(p, PacketId.DidSelect, new PickObjectPacket { Index = slot.index });
        Engine.Frame();
    }

    public static void OthersPlace()
    {
        foreach (var p in Others) Net.Send(p, PacketId.DidPlace, new PlacePacket { Data = Json(Placement("block", 6, -2 - p.Id, $"{p.Id} [UCS]")) });
        Engine.Frame();
    }

    /// <summary>Ada clicks a slot holding an object and the others pick theirs; returns Ada's slot once her cursor shows.</summary>
    public static UcsEditorUI.ImageSelector PickAll()
    {
        var mine = Slots().First(s => s.Target is PlaceableObject);
        Pick(mine);
        OthersPick(mine);
        RunUntil(() => GameObject.Find("[UCS] Cursor"));
        return mine;
    }

    /// <summary>Every player places; returns once the race is on.</summary>
    public static void PlaceAllAndRace()
    {
        MouseAt(6, 4);
        Press(KeyCode.Mouse0);
        OthersPlace();
        RunUntil(() => !UcsEditManager.IsEditing);
        Engine.Run(1.2f);
    }

    public static void ToRace()
    {
        Start();
        PickAll();
        PlaceAllAndRace();
    }

    public static void OthersReport(bool bobWon = false)
    {
        Net.Send(Bob, PacketId.RoundInfo, new RoundInfoPacket { Won = bobWon, UserPfp = Picture });
        Net.Send(Carol, PacketId.RoundInfo, new RoundInfoPacket { Won = false, UserPfp = Picture });
        Engine.Frame();
    }

    public static void WalkToEnd()
    {
        for (var i = 0; i < 300 && !UcsEditManager.RoundOver; i++)
        {
            HeroController.instance.Walk(new(8 / 60f, 0));
            Engine.Frame();
        }
    }
}
