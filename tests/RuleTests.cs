/*
 * Checks the individual rules the jobs rely on: when a hit ends a round, when freezing is
 * disabled, how the pick pool is seeded, filtered and weighted, how the server waits for every
 * player, how spectating cycles, where safe ranges refuse placement, and that every packet
 * round-trips. Tests drive the same World helpers as the job tests and inject other clients'
 * traffic with Net.Send, so an assert often depends on packets sent earlier in the same test.
 * Open(seed, players) reopens the pick screen and returns its slots, which lets tests compare
 * pools across seeds and player counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Architect.Content.Custom;
using Architect.Objects.Placeable;
using Newtonsoft.Json;
using SSMP.Internal.Packet;
using SSMP.Networking.Packet;
using UltimateChickenSpider;
using UltimateChickenSpider.Mp;
using UltimateChickenSpider.Mp.Data;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    public RuleTests() => Boot();

    /// <summary>
    /// Under Damage any hit ends the round; under Hazard a 1-point normal hit does not but a hazard
    /// hit does, and a 5-point normal hit also does; under Death a 1-point hazard hit does not.
    /// </summary>
    [Theory]
    [InlineData(UcsConfig.DeathType.Damage, 1, false, true)]
    [InlineData(UcsConfig.DeathType.Hazard, 1, false, false)]
    [InlineData(UcsConfig.DeathType.Hazard, 1, true, true)]
    [InlineData(UcsConfig.DeathType.Death, 1, true, false)]
    [InlineData(UcsConfig.DeathType.Hazard, 5, false, true)]
    public void Died_EndsTheRoundByTheDeathTypeSetting(UcsConfig.DeathType setting, int damage, bool hazard, bool ends)
    {
        ToRace();
        UcsConfig.CurrentSettings.deathType = setting;
        HeroController.instance.TakeDamage(damage, hazard);
        Assert.Equal(ends, UcsEditManager.RoundOver);
    }

    [Fact]
    public void Died_IgnoredOutsideAMatchWhileEditingAndOnceTheRoundIsOver()
    {
        // Hit lowers health through PlayerData.TakeHealth rather than through the hero, with
        // Damage rules set each time.
        void Hit()
        {
            UcsConfig.CurrentSettings.deathType = UcsConfig.DeathType.Damage;
            PlayerData.instance.TakeHealth(1, false, false);
        }
        Hit();
        // Outside a match a hit does not end a round.
        Assert.False(UcsEditManager.RoundOver);
        Start();
        Hit();
        // While editing a hit does not end a round either.
        Assert.False(UcsEditManager.RoundOver);
        Say("/ucs stop");
        ToRace();
        WalkToEnd();
        Hit();
        Engine.Run(.5f);
        // A hit after the end is reached leaves the win in place.
        Assert.True(UcsEditManager.DidWin);
    }

    [Fact]
    public void Freezing_StaysOnlyInALiveRaceUnlessSpectating()
    {
        // The flag is set first so the results below show where it is overridden.
        AbilityObjects.FreezingDisabled = true;
        Start();
        Assert.True(AbilityObjects.ShouldDisableFreezing());
        Say("/ucs stop");
        ToRace();
        // In a live race freezing stays enabled even with the flag set.
        Assert.False(AbilityObjects.ShouldDisableFreezing());
        AbilityObjects.FreezingDisabled = false;
        WalkToEnd();
        // Once the player has won and spectates, freezing is disabled again even with the flag
        // cleared.
        Assert.True(AbilityObjects.ShouldDisableFreezing());
    }

    [Fact]
    public void PickScreen_SameSeedSameSlotsAndSlotCountFollowsPlayers()
    {
        Start();
        // The same seed and player count must give identical slots.
        Assert.Equal(Open(42, 3), Open(42, 3));
        // The player-count argument drives the slot count: 14 gives exactly 15 slots, while 2
        // gives 9 to 11 over seeds 0 to 19.
        Assert.Equal(15, Open(7, 14).Length);
        Assert.All(Enumerable.Range(0, 20), s => Assert.InRange(Open(s, 2).Length, 9, 11));
    }

    [Fact]
    public void Pool_CategoryFiltersKeepAndDropByName()
    {
        Start();
        // A hundred seeds spaced 1000 apart with 14 players gather a broad sample of every name
        // the pool can offer.
        var names = Enumerable.Range(0, 100).SelectMany(s => Open(s * 1000, 14)).Select(t => t.name).ToHashSet();
        // Every listed name must turn up in the sample.
        Assert.Superset(new HashSet<string> { "Skull", "Judge Statue", "Soul Totem", "Breakable Pot", "Silk Vines", "Saw Blade", "Crawler", "Dash Orb" }, names);
        // None of these names may ever be offered; Eraser is absent because nothing has been
        // placed yet.
        Assert.Empty(names.Intersect(["Mask Shard", "Lava", "Barrel", "Lever", "Bumper", "Eraser"]));
    }

    [Fact]
    public void Pool_EraserWeightGrowsWithPlacementsUpToItsCap()
    {
        Start();
        (int, string)[] Picks(int placements)
        {
            // Starting from the current count, only the missing placements are sent, so successive
            // calls build on one another.
            for (var i = UcsEditManager.CurrentEdits.Placements.Count; i < placements; i++)
                Net.Send(Bob, PacketId.DidPlace, new PlacePacket { Data = Json(Placement("block", i, -6, $"b{i} [UCS]")) });
            Engine.Frame();
            return Enumerable.Range(0, 20).SelectMany(s => Open(s, 2)).ToArray();
        }
        // With no placements the eraser is never offered.
        Assert.DoesNotContain(Picks(0), t => t.Item2 == "Eraser");
        var (few, capped) = (Picks(10), Picks(40));
        Assert.NotEqual(few, capped);
        // Going from 10 to 40 placements changes the picks, but 40 and 80 give identical picks for
        // seeds 0 to 19, so the weight has stopped growing by 40.
        Assert.Equal(capped, Picks(80));
    }

    [Fact]
    public void Eraser_HighlightsAndRemovesAPlacement()
    {
        Start();
        for (var i = 0; i < 40; i++) Net.Send(Bob, PacketId.DidPlace, new PlacePacket { Data = Json(Placement("block", i, -6, $"b{i} [UCS]")) });
        Engine.Frame();
        // Seeds are tried in turn until a pick screen offers the eraser, which relies on the 40
        // placements above giving it a nonzero weight.
        for (var seed = 0; !Slots().Any(s => s.Target is UcsEraser); seed++) Open(seed, 3);
        Engine.Run(1.1f);
        var eraser = Slots().First(s => s.Target is UcsEraser);
        Pick(eraser);
        OthersPick(eraser);
        RunUntil(() => GameObject.Find("[UCS] Cursor"));
        MouseAt(3, -6);
        Engine.Frame();
        // Hovering the eraser over a placement tints it away from white.
        Assert.NotEqual(Color.white, GameObject.Find("Block (b3 [UCS])").GetComponent<SpriteRenderer>().color);
        Press(KeyCode.Mouse0);
        Engine.Frame();
        Assert.Null(GameObject.Find("Block (b3 [UCS])"));
        Assert.DoesNotContain(UcsEditManager.CurrentEdits.Placements, p => p.ID == "b3 [UCS]");
        // The erase is relayed to Carol with the erased placement's ID as data and the local
        // player's id 0.
        Assert.True(Last<PlacePacket>(Carol) is { IsErase: true, Data: "b3 [UCS]", Id: 0 });
    }

    [Fact]
    public void Server_FinishesOnlyOnceEveryoneActedAndEchoesNoCursorToItsSender()
    {
        Start();
        var mine = Slots().First(s => s.Target is PlaceableObject);
        Pick(mine);
        Net.Send(Bob, PacketId.DidSelect, new PickObjectPacket { Index = Slots()[0].index });
        Engine.Frame();
        // Bob has picked, but Carol has not, so no finishing pick is sent yet.
        Assert.DoesNotContain(Carol.Received.OfType<PickObjectPacket>(), p => p.FinishSelect);
        Net.Send(Carol, PacketId.DidSelect, new PickObjectPacket { Index = Slots()[0].index });
        Engine.Frame();
        // Once all three have picked, the finishing packet carries index -1.
        Assert.True(Last<PickObjectPacket>(Carol) is { Index: -1, FinishSelect: true });

        RunUntil(() => GameObject.Find("[UCS] Cursor"));
        Net.Send(Bob, PacketId.CursorInfo, new CursorInfoPacket { ObjectID = "block", Pos = (1, 2, 0), Scale = (1, 1, 1) });
        Engine.Run(.1f);
        // Bob's cursor is shown as foreign cursor 1, with its preview at the sent position.
        Assert.Equal(new Vector3(1, 2, 0), GameObject.Find("[Architect] Foreign Cursor (1)").GetComponentInChildren<Architect.Utils.PreviewUtils.Preview>().transform.position);
        // Bob's own cursor is relayed to Carol with id 1 but never echoed back to Bob, who does
        // receive the local player's cursor as id 0.
        Assert.DoesNotContain(Bob.Received.OfType<CursorInfoPacket>(), c => c.Id == 1);
        Assert.Contains(Carol.Received.OfType<CursorInfoPacket>(), c => c.Id == 1);
        Assert.Contains(Bob.Received.OfType<CursorInfoPacket>(), c => c.Id == 0);

        MouseAt(6, 4);
        Press(KeyCode.Mouse0);
        Net.Send(Bob, PacketId.DidPlace, new PlacePacket { Data = Json(Placement("block", 6, -2, "1 [UCS]")) });
        Engine.Frame();
        // Placing finishes only after Carol places as well.
        Assert.DoesNotContain(Carol.Received.OfType<PlacePacket>(), p => p.FinishPlace);
        Net.Send(Carol, PacketId.DidPlace, new PlacePacket { Data = Json(Placement("block", 6, -3, "2 [UCS]")) });
        Engine.Frame();
        Assert.True(Last<PlacePacket>(Carol).FinishPlace);
    }

    [Fact]
    public void Server_ExtendMovesTheTargetAndReachingItEndsTheMatch()
    {
        Start();
        Say("/ucs extend -25");
        PickAll();
        PlaceAllAndRace();
        WalkToEnd();
        OthersReport();
        Assert.True(Last<RoundCompletePacket>(Bob) is { Over: true });
        // The target drops from 30 to 5, so the 10 points for finishing first end the match in one
        // round.
        Assert.Equal(5, UcsConfig.CurrentSettings.targetPoints);
        RunUntil(() => !UcsEditManager.IsPlaying);
    }

    [Fact]
    public void Server_AnswersABadArgumentWithItsUsage()
    {
        foreach (var line in new[] { "/ucs", "/ucs extend lots", "/ucs begin" }) Say(line);
        // Each bad command gets its own usage reply, and no packets go out to the other clients.
        Assert.Equal(3, Net.ChatBox.Messages.Count(m => m.StartsWith("Usage: /ucs")));
        Assert.Empty(Bob.Received);
    }

    [Fact]
    public void Spectate_WrapsBothWaysAndFallsBackToTheStart()
    {
        // A step of -1000 wraps around instead of clamping and lands on Carol; +1 and -1 then move
        // to Bob and back.
        UcsClientAddon.MoveSpectate(-1000);
        Assert.Equal(Carol.PlayerContainer.transform.position, UcsClientAddon.GetSpectatePos());
        UcsClientAddon.MoveSpectate(1);
        Assert.Equal(Bob.PlayerContainer.transform.position, UcsClientAddon.GetSpectatePos());
        UcsClientAddon.MoveSpectate(-1);
        Assert.Equal(Carol.PlayerContainer.transform.position, UcsClientAddon.GetSpectatePos());
        foreach (var p in Others) p.PlayerContainer.transform.SetPosition2D(0, 999999);
        // With every other player far above the level, spectating falls back to the start
        // position.
        Assert.Equal(UcsObjects.StartPos, UcsClientAddon.GetSpectatePos());
        Bob.PlayerContainer.transform.position = new(3, 1, 0);
        Carol.PlayerContainer.transform.position = new(5, 1, 0);
    }

    [Fact]
    public void SafeRange_RefusesATouchingPlacementAndItsEdgeIsInside()
    {
        var range = UcsObjects.SafeRanges.Single(r => r.transform.position.x > 6);
        // The boundary is inclusive: 14.5 is inside and 14.51 is not.
        Assert.True(range.WithinRange(new(14.5f, 0)));
        Assert.False(range.WithinRange(new(14.51f, 0)));
        Start();
        PickAll();
        // At 14.9 the placed object still touches the range, so the click is refused and the
        // preview is tinted with green below 1.
        MouseAt(14.9f, 0);
        Press(KeyCode.Mouse0);
        Engine.Run(.05f);
        Assert.True(UcsCursorManager.CursorPreview.Settings.g < 1);
        Engine.Frame();
        Assert.Empty(Bob.Received.OfType<PlacePacket>());
        MouseAt(15.1f, 0);
        Press(KeyCode.Mouse0);
        Engine.Frame();
        // At 15.1 the placement clears the range and exactly one place packet goes out.
        Assert.Single(Bob.Received.OfType<PlacePacket>());
    }

    [Fact]
    public void Packets_ReadBackAsWritten()
    {
        IPacketData[] samples =
        [
            new TogglePlayingPacket { Playing = true, Seed = -5, PlayerCount = 3, Scene = "A" },
            new CursorInfoPacket { Id = 2, ObjectID = "block", Rotation = 90, Pos = (1, 2, 3), Scale = (-1, 1, 1) },
            new RoundCompletePacket { UserInfo = [("a", "u", 3, "+3"), ("b", "", 0, "")], Over = true, Seed = 9, PlayerCount = 2 },
            new PickObjectPacket { Index = -1, FinishSelect = true },
            new PlacePacket { Data = "x", IsErase = true, Id = 4, FinishPlace = true },
            new TeleportPacket { Scene = "B" },
            new ExtendPacket { Amount = -2 },
            new GameInfoPacket { Complete = true, Config = "{}", WinPoints = 1, FirstPoints = 2, TargetPoints = 3 },
            new RoundInfoPacket { Won = true, UserPfp = "p" }
        ];
        // Zip pairs the PacketId values in declaration order with the samples, so the sample order
        // must follow the enum; Zip stops at the shorter sequence.
        foreach (var (id, sample) in Enum.GetValues<PacketId>().Zip(samples))
        {
            // GetData returns an empty packet of the matching kind, which then reads the bytes
            // written from the sample.
            var copy = id.GetData();
            copy.ReadData(new Packet(Packet.Write(sample)));
            // Comparing the JSON of both objects checks every serialised field at once.
            Assert.Equal(JsonConvert.SerializeObject(sample), JsonConvert.SerializeObject(copy));
        }
    }
}
