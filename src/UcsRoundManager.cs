/*
 * Ends a round in a loss when the hero dies, takes damage or hazard-respawns, and which of these
 * count depends on the configured death type. After a short delay the hero is moved far away and
 * spectating starts. Freezing is also disabled for spectators.
 */
using System;
using System.Collections;
using Architect.Content.Custom;
using Architect.Utils;
using UnityEngine;

namespace UltimateChickenSpider;

public static class UcsRoundManager
{
    public static void Init()
    {
        HookUtils.Hook(typeof(PlayerData), nameof(PlayerData.TakeHealth),
            new Action<Action<PlayerData, int, bool, bool>, PlayerData, int, bool, bool>((orig, self, amount, hasBlue, breakMask) =>
            {
                // The original runs first, so the damage is applied before the loss check.
                orig(self, amount, hasBlue, breakMask);
                Died(UcsConfig.DeathType.Damage);
            }));
        HookUtils.OnHeroAwake += self =>
        {
            self.OnDeath += () => Died(UcsConfig.DeathType.Death);
            self.OnHazardRespawn += () => Died(UcsConfig.DeathType.Hazard);
        };
        // Always true for spectators; otherwise true only when the original returns true and no
        // round is being played or editing is on.
        HookUtils.Hook(typeof(AbilityObjects), "ShouldDisableFreezing", new Func<Func<bool>, bool>((orig) =>
                UcsEditManager.IsSpectating ||
                orig() && (!UcsEditManager.IsPlaying || UcsEditManager.IsEditing)));
    }

    private static void Died(UcsConfig.DeathType type)
    {
        if (UcsEditManager.RoundOver || !UcsEditManager.IsPlaying || UcsEditManager.IsEditing) return;
        // Proceeds if the event matches the setting, if it is a Death, or if the setting is
        // Damage; e.g. a Hazard setting ignores a Damage event.
        if (type != UcsConfig.CurrentSettings.deathType && type != UcsConfig.DeathType.Death && UcsConfig.CurrentSettings.deathType != UcsConfig.DeathType.Damage) return;

        // Set before the coroutine starts, so further hits in the same round return early.
        UcsEditManager.RoundOver = true;
        UltimateChickenSpiderPlugin.Instance.StartCoroutine(Deactivate());
    }

    private static IEnumerator Deactivate()
    {
        yield return new WaitForSeconds(0.2f);
        yield return MiscUtils.FreeControl(HeroController.instance, hero => !hero.cState.dead);
        UcsEditManager.DidWin = false;
        UcsEditManager.IsSpectating = true;
        UcsEditManager.StartedSpectating = true;
        // Sends the hero far outside any arena while it spectates.
        HeroController.instance.transform.SetPosition2D(9999999f, 9999999f);
        HeroController.instance.vignette.gameObject.SetActive(false);
        Mp.UcsClientAddon.SendRoundInfo(false);
    }
}
