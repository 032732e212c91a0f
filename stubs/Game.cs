// Stand-in for the game itself (its global-namespace types, GlobalEnums and its PlayMaker actions): a hero
// that the host moves, health and damage, scene transitions that load a scene and put the hero at its
// entry, and the methods that mods hook, each running through HookUtils.Call. GameManager.Boot is the
// game's start-up, which the host calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Architect.Utils;
using GlobalEnums;
using HutongGames.PlayMaker;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    public class SceneLoadInfo
    {
        public string SceneName, EntryGateName;
    }

    public static GameManager instance;
    public static GameManager SilentInstance => instance;
    /// <summary>Raised after a scene is loaded and before its objects start, so its content can be spawned.</summary>
    public static event Action<string> SceneLoaded;

    public bool isPaused;
    public string sceneName;
    public CameraController cameraCtrl;

    /// <summary>Starts the game: its managers, the camera, the hero, then the first scene.</summary>
    public static void Boot(string firstScene)
    {
        var manager = new GameObject("_GameManager");
        DontDestroyOnLoad(manager);
        instance = manager.AddComponent<GameManager>();
        manager.AddComponent<InputHandler>();
        manager.AddComponent<EventSystem>();
        instance.cameraCtrl = manager.AddComponent<CameraController>();
        PlayerData.instance = new PlayerData();
        var hero = new GameObject("Hero");
        DontDestroyOnLoad(hero);
        hero.AddComponent<Collider2D>();
        var vignette = new GameObject("Vignette");
        vignette.transform.SetParent(hero.transform);
        vignette.AddComponent<SpriteRenderer>();
        hero.AddComponent<HeroController>().vignette = vignette.GetComponent<SpriteRenderer>();
        instance.BeginSceneTransition(new() { SceneName = firstScene, EntryGateName = "" });
    }

    public IEnumerator PauseGameToggle(bool playSound)
    {
        isPaused = !isPaused;
        yield return null;
    }

    public bool IsGameplayScene() => sceneName != null;

    public void BeginSceneTransition(SceneLoadInfo info) => StartCoroutine(LoadScene(info));

    private IEnumerator LoadScene(SceneLoadInfo info)
    {
        var hero = HeroController.instance;
        hero.transitionState = HeroTransitionState.WAITING_TO_TRANSITION;
        Engine.LoadScene(info.SceneName);
        sceneName = info.SceneName;
        SceneLoaded?.Invoke(sceneName);
        // One frame lets the scene's objects wake and start before the hero enters.
        yield return null;
        hero.SceneInit();
        var entry = FindTransitionPoint(info.EntryGateName, SceneManager.GetActiveScene(), true);
        if (entry) hero.transform.position = entry.transform.position;
        hero.acceptingInput = !hero.cState.dead;
        cameraCtrl.isGameplayScene = true;
    }

    public TransitionPoint FindTransitionPoint(string entryPointName, Scene filterScene, bool fallbackToAnyAvailable) =>
        (TransitionPoint)HookUtils.Call(typeof(GameManager), nameof(FindTransitionPoint),
            (Func<GameManager, string, Scene, bool, TransitionPoint>)((_, entry, scene, fallback) =>
                TransitionPoint.TransitionPoints.FirstOrDefault(t => t.name == entry && t.gameObject.scene == scene) ??
                (fallback ? TransitionPoint.TransitionPoints.FirstOrDefault(t => t.gameObject.scene == scene) : null)),
            this, entryPointName, filterScene, fallbackToAnyAvailable);
}

/// <summary>Follows the hero while in a gameplay scene; SnapTo moves it at once.</summary>
public class CameraController : MonoBehaviour
{
    public bool isGameplayScene;
    public Vector3 position;

    public void SnapTo(float x, float y) => position = new(x, y, position.z);

    private void Update()
    {
        if (isGameplayScene && HeroController.instance) position = HeroController.instance.transform.position;
    }
}

public class HeroController : MonoBehaviour
{
    public class HeroControllerStates
    {
        public bool dead;
    }

    public static HeroController instance;
    public HeroControllerStates cState = new();
    public HeroTransitionState transitionState;
    public SpriteRenderer vignette;
    public bool acceptingInput = true;
    public event Action OnDeath, OnHazardRespawn;

    private void Awake()
    {
        instance = this;
        HookUtils.RaiseHeroAwake(this);
    }

    /// <summary>The host's walking: the hero leaves its entry and moves while it has control.</summary>
    public void Walk(Vector2 delta)
    {
        if (!acceptingInput || cState.dead) return;
        transitionState = HeroTransitionState.INACTIVE;
        transform.position += (Vector3)delta;
    }

    public void SceneInit() => HookUtils.Call(typeof(HeroController), nameof(SceneInit), (Action<HeroController>)(_ => { }), this);

    public bool CanTakeDamage() => (bool)HookUtils.Call(typeof(HeroController), nameof(CanTakeDamage),
        (Func<HeroController, bool>)(h => !h.cState.dead && !PlayerData.instance.isInvincible), this);

    public bool CanTakeDamageIgnoreInvul() => (bool)HookUtils.Call(typeof(HeroController), nameof(CanTakeDamageIgnoreInvul),
        (Func<HeroController, bool>)(h => !h.cState.dead), this);

    /// <summary>A hit: health goes through PlayerData.TakeHealth; death, or a hazard, respawns the hero.</summary>
    public void TakeDamage(int amount, bool hazard = false)
    {
        if (!(hazard ? CanTakeDamageIgnoreInvul() : CanTakeDamage())) return;
        PlayerData.instance.TakeHealth(amount, false, false);
        if (PlayerData.instance.health <= 0)
        {
            cState.dead = true;
            acceptingInput = false;
            OnDeath?.Invoke();
            StartCoroutine(Respawn(2));
        }
        else if (hazard)
        {
            OnHazardRespawn?.Invoke();
            StartCoroutine(Respawn(0));
        }
    }

    private IEnumerator Respawn(float delay)
    {
        yield return new WaitForSeconds(delay);
        if (cState.dead) MaxHealth();
        cState.dead = false;
        acceptingInput = true;
        transform.position = PlayerData.instance.hazardRespawnLocation;
    }

    public void MaxHealth() => PlayerData.instance.health = PlayerData.instance.maxHealth;
    public void ResetHardLandingTimer() { }
    public void RelinquishControl() => acceptingInput = false;
}

public class PlayerData
{
    public static PlayerData instance;
    public int health = 5, maxHealth = 5;
    public bool disablePause, isInvincible, hazardRespawnFacingRight;
    public Vector3 hazardRespawnLocation;
    public string respawnMarkerName, respawnScene;

    public void TakeHealth(int amount, bool hasBlueHealth, bool allowFracturedMaskBreak) =>
        HookUtils.Call(typeof(PlayerData), nameof(TakeHealth),
            (Action<PlayerData, int, bool, bool>)((self, a, _, _) => self.health = Math.Max(0, self.health - a)),
            this, amount, hasBlueHealth, allowFracturedMaskBreak);

    public void SetBenchRespawn(RespawnMarker marker, string scene, int type) =>
        (respawnMarkerName, respawnScene) = (marker.name, scene);

    public void SetHazardRespawn(Vector3 position, bool facingRight) =>
        (hazardRespawnLocation, hazardRespawnFacingRight) = (position, facingRight);
}

public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
{
    public static T Instance { get; private set; }
    protected void Awake() => Instance = (T)this;
}

/// <summary>A key binding: held, or first held this frame.</summary>
public class PlayerAction(KeyCode key)
{
    public bool IsPressed => Input.GetKey(key);
    public bool WasPressed => Input.GetKeyDown(key);
}

public class HeroActions
{
    public readonly PlayerAction Left = new(KeyCode.LeftArrow), Right = new(KeyCode.RightArrow),
        Up = new(KeyCode.UpArrow), Down = new(KeyCode.DownArrow), Dash = new(KeyCode.C);
}

/// <summary>Shows the cursor while paused and hides it in play, every frame.</summary>
public class InputHandler : ManagerSingleton<InputHandler>
{
    public readonly HeroActions inputActions = new();

    private void Update() => SetCursorVisible(GameManager.instance.isPaused);

    public void SetCursorVisible(bool value) => HookUtils.Call(typeof(InputHandler), nameof(SetCursorVisible),
        (Action<InputHandler, bool>)((_, v) =>
        {
            Cursor.visible = v;
            Cursor.lockState = v ? CursorLockMode.None : CursorLockMode.Locked;
        }), this, value);
}

public class TransitionPoint : MonoBehaviour
{
    public static readonly List<TransitionPoint> TransitionPoints = [];
    public string entryPoint;
    public bool nonHazardGate;

    private void OnEnable() => TransitionPoints.Add(this);
    private void OnDisable() => TransitionPoints.Remove(this);

    public void Start() => HookUtils.Call(typeof(TransitionPoint), nameof(Start), (Action<TransitionPoint>)(_ => { }), this);
}

public class RespawnMarker : MonoBehaviour;
public class FreezeMomentOnEnable : MonoBehaviour;
public class PersistentBoolItem : MonoBehaviour;
public class PersistentIntItem : MonoBehaviour;

/// <summary>Hurts the hero that touches its trigger; a hazard sends it back to its respawn point.</summary>
public class DamageHero : MonoBehaviour
{
    public bool hazard;

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.GetComponent<HeroController>() is { } hero) hero.TakeDamage(1, hazard);
    }
}

public static class TransformExtensions
{
    public static void SetPosition2D(this Transform t, float x, float y) => t.position = new(x, y, t.position.z);
    public static void SetPositionZ(this Transform t, float z) => t.position = new(t.position.x, t.position.y, z);
    public static float GetPositionY(this Transform t) => t.position.y;
    public static float GetScaleX(this Transform t) => t.localScale.x;
    public static void SetScaleX(this Transform t, float x) => t.localScale = new(x, t.localScale.y, t.localScale.z);
    public static void SetScaleY(this Transform t, float y) => t.localScale = new(t.localScale.x, y, t.localScale.z);
    public static void SetRotationZ(this Transform t, float z) => t.localAngle = z;
    public static void SetRotation2D(this Transform t, float z) => t.eulerAngles = new(0, 0, z);
    public static float GetRotation2D(this Transform t) => t.eulerAngles.z;

    public static void RemoveComponent<T>(this GameObject go) where T : Component
    {
        if (go.GetComponent<T>() is { } c) Object.Destroy(c);
    }

    public static T GetOrAddComponent<T>(this GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();
    public static bool IsNullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;
    public static T GetRandomElement<T>(this IList<T> list) => list[UnityEngine.Random.RandomRangeInt(0, list.Count)];
}

namespace GlobalEnums
{
    public enum HeroTransitionState { INACTIVE, WAITING_TO_TRANSITION }
}

namespace HutongGames.PlayMaker
{
    public class PlayMakerFSM : MonoBehaviour
    {
        /// <summary>Enters a state's action, as the FSM does when it reaches the state.</summary>
        public void Enter(FsmStateAction action)
        {
            action.fsmComponent = this;
            action.OnEnter();
        }
    }

    public abstract class FsmStateAction
    {
        public PlayMakerFSM fsmComponent;
        public bool Finished { get; private set; }
        public abstract void OnEnter();
        /// <summary>
        /// In PlayMaker, finishing also reports to the state, which sends its FINISHED event once
        /// all its actions are done. Here it only sets the flag, so no transition follows.
        /// </summary>
        public void Finish() => Finished = true;
    }

    public class FunctionCall
    {
        public string FunctionName;
    }

    public class FsmGameObject
    {
        public GameObject Value;
    }
}

namespace HutongGames.PlayMaker.Actions
{
    public class SendMessage : FsmStateAction
    {
        public FunctionCall functionCall = new();

        /// <summary>
        /// This always sends to the FSM's own object, with no argument. PlayMaker's SendMessage
        /// action takes a target object, a delivery mode and an optional parameter.
        /// </summary>
        public override void OnEnter() => HookUtils.Call(typeof(SendMessage), nameof(OnEnter), (Action<SendMessage>)(self =>
        {
            Engine.SendMessage(self.fsmComponent.gameObject, self.functionCall.FunctionName);
            self.Finish();
        }), this);
    }

    public class CreateObject : FsmStateAction
    {
        public FsmGameObject gameObject = new(), storeObject = new();

        /// <summary>
        /// PlayMaker's CreateObject does nothing when the object to copy is null, and it places the
        /// copy at its spawn point or given position and rotation. Here Instantiate gets the value
        /// as it is, and no placement happens.
        /// </summary>
        public override void OnEnter() => HookUtils.Call(typeof(CreateObject), nameof(OnEnter), (Action<CreateObject>)(self =>
        {
            self.storeObject.Value = Object.Instantiate(self.gameObject.Value);
            self.Finish();
        }), this);
    }

    /// <summary>Starts a roar: an emitter object appears beside the FSM's owner.</summary>
    public class StartRoarEmitter : FsmStateAction
    {
        public override void OnEnter() => HookUtils.Call(typeof(StartRoarEmitter), nameof(OnEnter), (Action<StartRoarEmitter>)(self =>
        {
            new GameObject("Roar Emitter").transform.position = self.fsmComponent.transform.position;
            self.Finish();
        }), this);
    }
}
