/*
 * Runs the mode for building and playing levels. Init installs hooks that respawn the level's
 * placements on each scene load and skip freeze effects on FSMs named with [UCS]. The same hooks
 * block damage while editing or spectating, remove transition points during a game, and send the
 * ucs_start gate to a random matching point. Update runs every frame: it ends editing when no game
 * is running, moves the spectator camera and flies the hero while editing. GoToScene starts a
 * round's scene change.
 */
using System;
using System.Collections;
using System.Linq;
using Architect;
using Architect.Content.Preloads;
using Architect.Editor;
using Architect.Placements;
using Architect.Utils;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateChickenSpider;

public static class UcsEditManager
{
    public static bool IsPlaying, OpenEditor, RoundOver, DidWin, IsSpectating, StartedSpectating;

    public static bool IsEditing
    {
        get => field;
        // Setting this also sets the player's invincibility; leaving edit mode closes the editor
        // UI and clears RoundOver.
        set
        {
            field = value;
            if (PlayerData.instance != null) PlayerData.instance.isInvincible = value;
            if (!value)
            {
                UcsEditorUI.Close();
                RoundOver = false;
            }
        }
    }

    /// <summary>
    /// The local placements; each scene init spawns them as ghosts while editing or as real objects
    /// otherwise.
    /// </summary>
    public static LevelData CurrentEdits = new(new(), new(), new(), new()); //local version

    public static void Init()
    {
        // Block FreezeMoment
        HookUtils.Hook(typeof(SendMessage), nameof(SendMessage.OnEnter),
            (Action<Action<SendMessage>, SendMessage>)((orig, self) =>
            {
                // Unlike SlowdownPreventer, this only filters FSMs on objects whose name contains
                // [UCS].
                if (self.functionCall.FunctionName.Contains("FreezeMoment") &&
                    self.fsmComponent.name.Contains("[UCS]"))
                {
                    self.Finish();
                }
                else
                {
                    orig.Invoke(self);
                }
            }));
        
        HookUtils.Hook(typeof(CreateObject), nameof(CreateObject.OnEnter),
            (Action<Action<CreateObject>, CreateObject>)((orig, self) =>
            {
                var go = self.gameObject.Value;
                if (go && go.GetComponent<FreezeMomentOnEnable>() && self.fsmComponent.name.Contains("[UCS]"))
                {
                    self.Finish();
                }
                else
                {
                    orig.Invoke(self);
                }
            }));

        // Registers a toggle check that returns false while IsPlaying is set.
        EditManager.ToggleChecks.Add(() => !IsPlaying);
        
        // Place the level's objects when a scene loads
        HookUtils.Hook(typeof(HeroController), nameof(HeroController.SceneInit),
            (Action<Action<HeroController>, HeroController>)((orig, self) =>
            {
                orig.Invoke(self);
                // Runs after the original scene init, and places nothing before preloads finish or
                // outside a game.
                if (!PreloadManager.HasPreloaded || !IsPlaying) return;
                foreach (var placement in CurrentEdits.Placements)
                {
                    if (IsEditing)
                        placement.PlaceGhost(default, false);
                    else
                    {
                        var go = placement.SpawnObject(default);
                        // Spawned objects lose their persistent bool and int components.
                        go.RemoveComponent<PersistentBoolItem>();
                        go.RemoveComponent<PersistentIntItem>();
                    }
                }

                if (IsEditing && OpenEditor)
                    UcsEditorUI.DoOpen();
                // OpenEditor is a one-shot request: it is cleared after every scene init, whether
                // or not the editor opened.
                OpenEditor = false;
            }));

        HookUtils.Hook(typeof(TransitionPoint), nameof(TransitionPoint.Start),
            (Action<Action<TransitionPoint>, TransitionPoint>)((orig, self) =>
            {
                // During a game each TransitionPoint component (not its GameObject) is destroyed
                // one second after Start; the original Start still runs.
                if (IsPlaying)
                    self.StartCoroutine(DeactivateLater(self));
                orig.Invoke(self);
            }));
        
        // Prevent taking damage while editing or spectating
        HookUtils.Hook(typeof(HeroController), nameof(HeroController.CanTakeDamage),
            (Func<Func<HeroController, bool>, HeroController, bool>)BlockAction);

        HookUtils.Hook(typeof(HeroController), nameof(HeroController.CanTakeDamageIgnoreInvul),
            (Func<Func<HeroController, bool>, HeroController, bool>)BlockAction);
        
        // Pick a random ucs_start entry point
        HookUtils.Hook(typeof(GameManager), nameof(GameManager.FindTransitionPoint),
            (Func<Func<GameManager, string, Scene, bool, TransitionPoint>, GameManager, string, Scene, bool, TransitionPoint>)((orig, self, entryPointName, filterScene, fallbackToAnyAvailable) =>
            {
                if (entryPointName == "ucs_start")
                {
                    // Candidates must be named ucs_start and, when filterScene is valid, belong to
                    // that scene; if none match, the original lookup runs.
                    var transitionPoints = TransitionPoint.TransitionPoints.Where(transitionPoint =>
                        transitionPoint.name == "ucs_start" &&
                        (!filterScene.IsValid() || transitionPoint.gameObject.scene == filterScene)).ToList();
                    if (!transitionPoints.IsNullOrEmpty())
                    {
                        return transitionPoints.GetRandomElement();
                    }
                }

                return orig.Invoke(self, entryPointName, filterScene, fallbackToAnyAvailable);
            }));
    }

    /// <summary>
    /// Damage is allowed only when neither editing nor spectating and the original check passes;
    /// short-circuiting skips the original otherwise.
    /// </summary>
    private static bool BlockAction(Func<HeroController, bool> orig, HeroController self)
        => !IsEditing && !IsSpectating && orig.Invoke(self);
    
    private static IEnumerator DeactivateLater(TransitionPoint obj)
    {
        yield return new WaitForSeconds(1f);
        UnityEngine.Object.Destroy(obj);
    }
    
    public static void GoToScene(string sceneName)
    {
        IsSpectating = false;

        HeroController.instance.vignette.gameObject.SetActive(true);
        HeroController.instance.MaxHealth();

        // The coroutine runs on the plugin instance, because this static class has no
        // MonoBehaviour to host it.
        UltimateChickenSpiderPlugin.Instance.StartCoroutine(DoGoToScene(sceneName));
    }
    
    private static IEnumerator DoGoToScene(string sceneName)
    {
        // The game is unpaused before the transition; entry uses ucs_start, which the
        // FindTransitionPoint hook resolves to a random matching gate.
        if (GameManager.instance.isPaused)
        {
            yield return GameManager.instance.PauseGameToggle(false);
        }
        GameManager.instance.BeginSceneTransition(new()
        {
            SceneName = sceneName,
            EntryGateName = "ucs_start"
        });
    }

    public static void Update()
    {
        // Does nothing before the GameManager exists or outside gameplay scenes.
        if (!GameManager.SilentInstance || !GameManager.instance.IsGameplayScene()) return;
        if (!IsPlaying)
        {
            IsSpectating = false;
            if (IsEditing) IsEditing = false;
        }

        if (IsSpectating)
        {
            var inputActions = ManagerSingleton<InputHandler>.Instance.inputActions;
            // WasPressed is true for one frame per press, so each tap moves the spectate target by
            // one step; pressing both directions together cancels out.
            var goLeft = inputActions.Left.WasPressed;
            var goRight = inputActions.Right.WasPressed;
            HeroController.instance.ResetHardLandingTimer();
            if (goLeft != goRight)
            {
                StartedSpectating = true;
                Mp.UcsClientAddon.MoveSpectate(goLeft ? -1 : 1);
            }

            if (!DidWin) HeroController.instance.transform.SetPosition2D(9999999, 9999999);

            // The camera leaves gameplay tracking only after the first left or right tap, and from
            // then on snaps to the spectate position every frame.
            if (StartedSpectating)
            {
                GameManager.instance.cameraCtrl.isGameplayScene = false;
                var pos = Mp.UcsClientAddon.GetSpectatePos();
                GameManager.instance.cameraCtrl.SnapTo(pos.x, pos.y);
            }
        }

        if (IsEditing)
        {
            DoFlyMovement();
            HeroController.instance.ResetHardLandingTimer();
        }
    }
    
    private static void DoFlyMovement()
    {
        var inputActions = ManagerSingleton<InputHandler>.Instance.inputActions;
        var paused = GameManager.instance.isPaused;
        var goUp = inputActions.Up.IsPressed;
        var goDown = inputActions.Down.IsPressed;
        var goLeft = inputActions.Left.IsPressed;
        var goRight = inputActions.Right.IsPressed;
        // Holding Dash raises fly speed from 20 to 35 units per second; at 60 fps that is about
        // 0.33 or 0.58 units per frame.
        var speed = inputActions.Dash.IsPressed ? 35 : 20;
        // While EditManager.LoadPos is set, input is ignored but the stored position is still
        // applied.
        if (!EditManager.LoadPos)
        {
            if (!paused && goUp != goDown) _noclipPos += (goUp ? Vector3.up : Vector3.down) * (Time.deltaTime * speed);
            if (!paused && goLeft != goRight)
                _noclipPos += (goLeft ? Vector3.left : Vector3.right) * (Time.deltaTime * speed);
        }

        // The stored position is written to the hero only while it waits to transition; in any
        // other state the hero's real position overwrites it, discarding this frame's movement.
        if (HeroController.instance.transitionState == GlobalEnums.HeroTransitionState.WAITING_TO_TRANSITION)
            HeroController.instance.transform.position = _noclipPos;
        else _noclipPos = HeroController.instance.transform.position;
    }

    private static Vector3 _noclipPos;
}
