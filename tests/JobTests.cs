/*
 * Runs each player-facing job end to end against the simulated game world in World and checks what
 * the local player, the scene and the other clients see afterwards. Each fact drives the game
 * through World helpers such as Start, PickAll, ToRace, WalkToEnd and OthersReport, which script
 * the other clients, and then advances time with Engine.Frame, Engine.Run or RunUntil before
 * asserting. State lives in statics such as UcsEditManager, UcsConfig.CurrentSettings and
 * PlayerData.instance, so every assert depends on the helper calls before it having run in order.
 */
using System.IO;
using System.Linq;
using Architect.Objects.Categories;
using Architect.Objects.Placeable;
using Architect.Placements;
using Architect.Utils;
using BepInEx;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using UltimateChickenSpider;
using UltimateChickenSpider.Mp;
using UltimateChickenSpider.Mp.Data;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests;

/// <summary>One test a job, in the order of the jobs list.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so Boot runs before each test and none of them
    /// depends on state left by another.
    /// </summary>
    public JobTests() => Boot();

    [Fact]
    public void Load_RegistersTheArenaCategoryAndUi()
    {
        Assert.IsType<UltimateChickenSpiderPlugin>(Chainloader.Plugins[UltimateChickenSpiderPlugin.Id]);
        var arena = Categories.All.Single(c => c.Name == "UCS Arena");
        // Assert.Equal compares the sequences in order, so the category must list its three
        // objects in exactly this order.
        Assert.Equal(["Safe Range", "Starting Point", "End Point"], arena.GetObjects().Select(o => o.GetName()));
        Assert.NotNull(GameObject.Find("[UCS] UI"));
    }

    [Fact]
    public void Settings_ComeFromTheConfigFileAndTravelToEveryClient()
    {
        Start();
        // These values are what Start loads from the config file; the tuple compares all four
        // settings in one assert.
        Assert.Equal((UcsConfig.DeathType.Hazard, 30, 7, 3), (UcsConfig.CurrentSettings.deathType,
            UcsConfig.CurrentSettings.targetPoints, UcsConfig.CurrentSettings.winPoints, UcsConfig.CurrentSettings.firstPoints));
        // One GameInfoPacket per other client, taking the last each received; Config arrives as
        // the settings object and is cast back to read targetPoints.
        var info = Others.Select(Last<GameInfoPacket>).ToArray();
        Assert.All(info, i => Assert.True(i.Complete && ((UcsConfig)i.Config).targetPoints == 30));
    }

    [Fact]
    public void ArenaObjects_StartSetsRespawnAndFacingAndSafeRangeSwitches()
    {
        // The respawn point starts at the origin, so the later x of -3 can only have come from the
        // spawned start object.
        Assert.Equal(new Vector3(0, 0, 0), PlayerData.instance.hazardRespawnLocation);
        var before = UcsObjects.SafeRanges.Count;
        var start = PlaceableObject.RegisteredObjects["ucs_start"];
        // The placement is serialised, two config values are swapped by plain string replacement
        // and the result is read back; if the serialised text ever changes, Replace does nothing
        // and the facing and safe-range asserts below fail.
        var placement = JsonConvert.DeserializeObject<ObjectPlacement>(Json(start.PreparePlacement(new(-3, 0, 0), "t", out _))
            .Replace("\"start_safe_range\":\"True\"", "\"start_safe_range\":\"False\"").Replace("\"start_face_dir\":\"0\"", "\"start_face_dir\":\"1\""),
            new ObjectPlacement.ObjectPlacementConverter());
        placement!.SpawnObject(default);
        Engine.Frame();
        // With start_safe_range set to False, spawning adds no entry to SafeRanges.
        Assert.Equal(before, UcsObjects.SafeRanges.Count);
        // start_face_dir 1 gives a right-facing hazard respawn.
        Assert.True(PlayerData.instance.hazardRespawnFacingRight);
        Assert.Equal(-3, PlayerData.instance.hazardRespawnLocation.x);
        // Two transition points named ucs_start exist, and FindTransitionPoint resolves the name
        // to one of them.
        Assert.Equal(2, TransitionPoint.TransitionPoints.Count(t => t.name == "ucs_start"));
        Assert.Equal("ucs_start", GameManager.instance.FindTransitionPoint("ucs_start", default, false).name);
        // Destroyed so the spawned object does not outlive the test.
        placement.Destroy();
    }

    [Fact]
    public void StartStop_EveryClientEditsInvincibleThenResets()
    {
        Start();
        Assert.True(UcsEditManager.IsPlaying && UcsEditManager.IsEditing && PlayerData.instance.isInvincible);
        // PlayerCount 3 counts the host and the two other clients.
        Assert.All(Others, p => Assert.True(Last<TogglePlayingPacket>(p) is { Playing: true, Scene: Scene, PlayerCount: 3 }));
        Assert.NotNull(GameObject.Find("Selector"));
        Say("/ucs stop");
        Engine.Run(1);
        // One second after the stop command the play, edit and invincible flags are all cleared
        // and the selector is gone.
        Assert.False(UcsEditManager.IsPlaying || UcsEditManager.IsEditing || PlayerData.instance.isInvincible);
        Assert.Null(GameObject.Find("Selector"));
    }

    [Fact]
    public void Pick_HoverNamesClickPicksOthersVanishThenCursorTakesObject()
    {
        Start();
        var mine = Slots().First(s => s.Target is PlaceableObject);
        Input.mousePosition = mine.transform.position;
        Engine.Frame();
        // Hovering a slot puts the target's name in the name preview.
        Assert.Equal(mine.Target.GetName(), GameObject.Find("Name Preview").GetComponent<UcsEditorUI.NamePreview>().currentText);
        Pick(mine);
        Assert.False(mine.gameObject.activeSelf);
        // The pick is sent to Bob with the slot's index.
        Assert.Equal(mine.index, Last<PickObjectPacket>(Bob).Index);
        // The first two slots are captured before the others pick, because picking hides them and
        // Slots may no longer return them.
        var theirs = Slots().Take(2).ToArray();
        OthersPick(mine);
        Assert.All(theirs, s => Assert.False(s.gameObject.activeSelf));
        // The cursor object appears only after every player has picked, so the loop waits for it.
        RunUntil(() => GameObject.Find("[UCS] Cursor"));
        Assert.False(Cursor.visible);
        // The picked object's UI sprite becomes one of the cursor's sprite renderers, with the
        // system cursor hidden.
        Assert.Contains(UcsCursorManager.SpriteRenderers, r => r.sprite == ((PlaceableObject)mine.Target).GetUISprite());
    }

    [Fact]
    public void Place_ClickPlacesForEveryoneThenRaceBegins()
    {
        Start();
        var mine = PickAll();
        // A stepwise turn while the rotate key stays held: the cursor still follows and clicks.
        Input.SetKey(KeyCode.R, true);
        MouseAt(6, 4);
        Press(KeyCode.Mouse0);
        Input.SetKey(KeyCode.R, false);
        Engine.Frame();
        // The single rotation step taken while R was held leaves the cursor at 90 degrees.
        Assert.Equal(90f, UcsEditorUI.CursorRot);
        var placed = UcsEditManager.CurrentEdits.Placements.Single();
        // The place packet carries the placement serialised exactly as stored locally.
        Assert.Equal(Last<PlacePacket>(Bob).Data, Json(placed));
        // Spawned placements are named "object name (placement ID)".
        Assert.NotNull(GameObject.Find($"{mine.Target.GetName()} ({placed.ID})"));
        OthersPlace();
        // One placement per player: three in total once the other two have placed.
        Assert.Equal(3, UcsEditManager.CurrentEdits.Placements.Count);
        RunUntil(() => !UcsEditManager.IsEditing);
        // Editing ends once every placement is in, and the last packet to Bob marks placing
        // finished.
        Assert.True(Last<PlacePacket>(Bob).FinishPlace);
    }

    [Fact]
    public void Race_PlacementsSpawnGatesGoAndTheEndWins()
    {
        ToRace();
        // No PersistentBoolItem is left in the race scene.
        Assert.Null(Object.FindObjectOfType<PersistentBoolItem>());
        Assert.NotNull(GameObject.Find("Block (1 [UCS])"));
        // The ucs_start transition points seen in the arena test are gone during a race.
        Assert.DoesNotContain(TransitionPoint.TransitionPoints, t => t.name == "ucs_start");
        WalkToEnd();
        Assert.True(UcsEditManager.DidWin && UcsEditManager.IsSpectating && PlayerData.instance.isInvincible);
        // Reaching the end point plays its particle burst, expected at 200 particles.
        Assert.Equal(200, Object.FindObjectOfType<UcsObjects.EndPoint>().GetComponentInChildren<ParticleSystem>().particleCount);
        OthersReport();
        // The expected 10 equals winPoints 7 plus firstPoints 3 from the loaded settings.
        Assert.Equal(10, Last<RoundCompletePacket>(Bob).UserInfo.Single(u => u.name == "Ada").points);
    }

    [Fact]
    public void Race_DamageLosesAndTheLoserSpectatesOthers()
    {
        ToRace();
        // Changed after ToRace so the very next hit is judged by Damage rules.
        UcsConfig.CurrentSettings.deathType = UcsConfig.DeathType.Damage;
        HeroController.instance.TakeDamage(1);
        Engine.Run(.5f);
        Assert.True(UcsEditManager.IsSpectating && !UcsEditManager.DidWin);
        // The loser's hero is moved far above the level while spectating.
        Assert.True(HeroController.instance.transform.position.y > 999999);
        // Two right-arrow presses record the camera x after each, one per other client.
        var seen = Enumerable.Range(0, 2).Select(_ =>
        {
            Press(KeyCode.RightArrow);
            return GameManager.instance.cameraCtrl.position.x;
        }).ToArray();
        // Sorted, so the check holds whichever client the first press lands on: the other clients
        // sit at x 3 and 5.
        Assert.Equal([3f, 5f], seen.OrderBy(x => x));
    }

    [Fact]
    public void Score_ShowsRowsInNameOrderThenOpensTheNextRound()
    {
        ToRace();
        WalkToEnd();
        OthersReport(bobWon: true);
        // 2.5 seconds after the reports the score panel is shown.
        Engine.Run(2.5f);
        var rows = GameObject.Find("User Info").GetComponentsInChildren<UcsEditorUI.PlayerInfo>().Where(r => r.gameObject.activeSelf).ToArray();
        Assert.Equal(["Ada", "Bob", "Carol"], rows.Select(r => r.userText.text));
        // Each score is shown against the target of 30: Ada 10 (7 + 3 for finishing first), Bob 7
        // (win points alone), Carol 0.
        Assert.Equal(["10 / 30", "7 / 30", "0 / 30"], rows.Select(r => r.scoreText.text));
        Assert.Equal(["+10", "+7", ""], rows.Select(r => r.newsText.text));
        // The bar width scales with score over target: 640 * 10 / 30 is about 213.333, checked to
        // three decimals.
        Assert.Equal(640f * 10 / 30, rows[0].score.rectTransform.sizeDelta.x, 3);
        Assert.Equal(16, rows[0].img.sprite.texture.width);
        // Another 7.5 seconds, 10 in total, closes the panel and opens the next pick screen.
        Engine.Run(7.5f);
        Assert.Null(GameObject.Find("User Info"));
        Assert.True(UcsEditManager.IsEditing && Slots().Length > 0);
    }

    [Fact]
    public void Extend_RaisesTheTargetEverywhereAndSaysSo()
    {
        Start();
        Say("/ucs extend 5");
        Engine.Frame();
        // 30 + 5 = 35.
        Assert.Equal(35, UcsConfig.CurrentSettings.targetPoints);
        Assert.Equal("Extending game by 5 points", Net.ChatBox.Messages.Last());
        // The extension is relayed to the other clients as an ExtendPacket.
        Assert.Equal(5, Last<ExtendPacket>(Carol).Amount);
    }

    [Fact]
    public void Teleport_SendsEveryoneToTheStartersScene()
    {
        // Walking to x 4 first shows that the teleport really moves the hero back to x 0.
        HeroController.instance.Walk(new(4, 0));
        Say("/ucs tp");
        Engine.Run(1);
        Assert.All(Others, p => Assert.Equal(Scene, Last<TeleportPacket>(p).Scene));
        Assert.Equal(0, HeroController.instance.transform.position.x);
    }

    [Fact]
    public void Dump_WritesTheRoundsPlacements()
    {
        Start();
        OthersPlace();
        Say("/ucsdump");
        // Dumps land in a subfolder of UCS; Last takes the final match if several exist.
        var file = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "UCS"), Scene + ".architect.json", SearchOption.AllDirectories).Last();
        // Placement IDs are written with their " [UCS]" suffix.
        Assert.Contains("\"id\":\"1 [UCS]\"", File.ReadAllText(file));
        Assert.Contains("\"id\":\"2 [UCS]\"", File.ReadAllText(file));
    }

    [Fact]
    public void Disconnect_EndsTheMatchAndClosesThePanels()
    {
        ToRace();
        WalkToEnd();
        OthersReport();
        RunUntil(() => GameObject.Find("User Info"));
        // Disconnecting alone ends the match and closes the score panel, with no further frames
        // run.
        Net.Disconnect();
        Assert.False(UcsEditManager.IsPlaying || UcsEditManager.IsEditing);
        Assert.Null(GameObject.Find("User Info"));
    }

    [Fact]
    public void SlowdownPrevention_SkipsHitStopAndRoars()
    {
        var fsm = new GameObject("Boss").AddComponent<PlayMakerFSM>();
        // A SendMessage calling FreezeMoment, a CreateObject of a prefab that carries
        // FreezeMomentOnEnable and a StartRoarEmitter are the three kinds of action skipped here.
        var hitStop = new SendMessage { functionCall = { FunctionName = "FreezeMoment" } };
        var prefab = new GameObject("Hit Stop");
        prefab.AddComponent<FreezeMomentOnEnable>();
        var create = new CreateObject { gameObject = { Value = prefab } };
        var roar = new StartRoarEmitter();
        foreach (var action in new FsmStateAction[] { hitStop, create, roar }) fsm.Enter(action);
        Assert.True(hitStop.Finished && create.Finished && roar.Finished);
        // Skipped actions still finish, but nothing is created or stored.
        Assert.Null(create.storeObject.Value);
        Assert.Null(GameObject.Find("Roar Emitter"));
        // A prefab without FreezeMomentOnEnable is still created, so the skip is limited to
        // hit-stop prefabs.
        var plain = new CreateObject { gameObject = { Value = new GameObject("Plain") } };
        fsm.Enter(plain);
        Assert.NotNull(plain.storeObject.Value);
    }

    [Fact]
    public void Protection_NoDamageWhileEditingOrSpectatingFlyFasterWithDash()
    {
        Start();
        HeroController.instance.TakeDamage(1);
        // While editing, damage does not lower health.
        Assert.Equal(PlayerData.instance.maxHealth, PlayerData.instance.health);
        float Fly(bool dash)
        {
            var y = HeroController.instance.transform.position.y;
            Input.SetKey(KeyCode.C, dash);
            Input.SetKey(KeyCode.UpArrow, true);
            Engine.Run(1);
            Input.SetKey(KeyCode.UpArrow, false);
            Input.SetKey(KeyCode.C, false);
            return HeroController.instance.transform.position.y - y;
        }
        // Flying up for one second covers about 20 units without dash and about 35 with dash held;
        // the ranges leave room for frame timing.
        Assert.InRange(Fly(false), 19.5f, 20.5f);
        Assert.InRange(Fly(true), 34.5f, 36f);

        Say("/ucs stop");
        ToRace();
        UcsConfig.CurrentSettings.deathType = UcsConfig.DeathType.Damage;
        HeroController.instance.TakeDamage(1);
        RunUntil(() => UcsEditManager.IsSpectating);
        HeroController.instance.TakeDamage(1);
        HeroController.instance.TakeDamage(1, hazard: true);
        // Only the hit that ended the round costs health; while spectating, neither a normal nor a
        // hazard hit does.
        Assert.Equal(PlayerData.instance.maxHealth - 1, PlayerData.instance.health);
    }
}
