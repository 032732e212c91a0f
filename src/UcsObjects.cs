/*
 * Registers three placeable objects in the Arena category: safe range, starting point and end
 * point. It also stores a handle to a confetti asset. Each template is built inactive and kept
 * across scene loads. Live safe ranges list themselves in SafeRanges while enabled, so positions
 * can be tested with WithinRange. A start point sets the respawn data and StartPos. An end point
 * turns the hero's entry during play into a win, switches to spectating and bursts confetti. Init
 * must run before any end point starts, because LoadConfetti reads _confetti.
 */
using System.Collections;
using System.Collections.Generic;
using Architect.Behaviour.Custom;
using Architect.Behaviour.Utility;
using Architect.Config;
using Architect.Config.Types;
using Architect.Content.Custom;
using Architect.Objects.Categories;
using Architect.Objects.Groups;
using Architect.Objects.Placeable;
using Architect.Utils;
using Silksong.AssetHelper.ManagedAssets;
using UnityEngine;

namespace UltimateChickenSpider;

public static class UcsObjects
{
    /// <summary>
    /// Holds every enabled non-preview SafeRange; their OnEnable and OnDisable add and remove them.
    /// </summary>
    public static readonly List<SafeRange> SafeRanges = [];
    /// <summary>
    /// Written by each StartPoint.Start, so with several start points the one that started last
    /// wins.
    /// </summary>
    public static Vector3 StartPos;
    private static ManagedAsset<GameObject> _confetti;

    private static readonly List<ConfigType> SafeRangeConfig =
    [
        ConfigurationManager.RegisterConfigType(
            new BoolConfigType("Safe Range", "start_safe_range", (o, value) =>
            {
                // When the option is off, the first SafeRange under the placed object is
                // deactivated; its OnDisable then drops it from SafeRanges if it was listed.
                if (!value.GetValue()) o.GetComponentInChildren<SafeRange>().gameObject.SetActive(false);
            }).WithDefaultValue(true))
    ];

    /// <summary>
    /// Start points get the safe range toggle plus a facing choice; index 1 ("Right") sets isRight,
    /// and the default 0 means left.
    /// </summary>
    private static readonly List<ConfigType> StartPointConfig =
        GroupUtils.Merge(SafeRangeConfig,
        [
            ConfigurationManager.RegisterConfigType(
                new ChoiceConfigType("Facing Direction", "start_face_dir",
                    (o, value) => { o.GetComponent<StartPoint>().isRight = value.GetValue() == 1; }).WithOptions(
                    "Left",
                    "Right").WithDefaultValue(0))
        ]);

    /// <summary>
    /// Loaded once and shared by every safe range object.
    /// </summary>
    private static readonly Sprite SafeRangeSprite = ResourceUtils.LoadSpriteResource("safe_range", scale: 98);

    public static void Init()
    {
        UltimateChickenSpiderPlugin.Arena.Add(CreateSafeRange());
        UltimateChickenSpiderPlugin.Arena.Add(CreateStart());
        UltimateChickenSpiderPlugin.Arena.Add(CreateEnd());
        // Only stores the handle; each end point loads and instantiates it in LoadConfetti.
        _confetti =
            ManagedAsset<GameObject>.FromSceneAsset("Aqueduct_05_festival",
                "Caravan_States/Flea_Games_Start_effect/confetti_burst (1)");
    }

    private static PlaceableObject CreateStart()
    {
        var startObj = new GameObject("UCS Start");
        // Kept inactive so its components don't run while it serves as a template.
        startObj.SetActive(false);
        Object.DontDestroyOnLoad(startObj);
        var safeRange = CreateSafeRangeObject();
        // The safe range is a child at the origin and is set active, so it comes alive together
        // with its parent.
        safeRange.transform.SetParent(startObj.transform);
        safeRange.transform.localPosition = Vector3.zero;
        safeRange.SetActive(true);
        startObj.transform.SetPositionZ(0.006f);
        startObj.AddComponent<CustomTransitionPoint>();
        var tr = startObj.AddComponent<TransitionPoint>();
        tr.entryPoint = "";
        tr.nonHazardGate = true;
        startObj.AddComponent<RespawnMarker>();
        startObj.AddComponent<StartPoint>();
        startObj.AddComponent<SpriteRenderer>().sprite = ResourceUtils.LoadSpriteResource("start_point", scale: 7.5f);
        startObj.AddComponent<FloatAnim>();
        return new CustomObject("Starting Point", "ucs_start", startObj,
                "Defines the spawn point for the room.\n" +
                "If multiple start points are placed, each player will start at a random one.\n\n" +
                "Objects cannot be added by players within the Safe Range.")
            .WithConfigGroup(StartPointConfig);
    }

    private static PlaceableObject CreateEnd()
    {
        var endObj = new GameObject("UCS End");
        endObj.SetActive(false);
        Object.DontDestroyOnLoad(endObj);
        var safeRange = CreateSafeRangeObject();
        safeRange.transform.SetParent(endObj.transform);
        safeRange.transform.localPosition = Vector3.zero;
        safeRange.SetActive(true);
        endObj.transform.SetPositionZ(0.006f);
        // A 1.2-radius trigger, so EndPoint.OnTriggerEnter2D fires when the hero reaches the goal.
        var trigger = endObj.AddComponent<CircleCollider2D>();
        trigger.radius = 1.2f;
        trigger.isTrigger = true;
        endObj.AddComponent<EndPoint>();
        endObj.AddComponent<SpriteRenderer>().sprite = ResourceUtils.LoadSpriteResource("goal", scale: 7.5f);
        return new CustomObject("End Point", "ucs_end", endObj,
                "Defines the end point for the room.\n" +
                "If multiple end points are placed, reaching any of them will count as a win.\n\n" +
                "Objects cannot be added by players within the Safe Range.")
            .WithConfigGroup(SafeRangeConfig);
    }

    private static PlaceableObject CreateSafeRange()
    {
        var safeRangeObj = CreateSafeRangeObject();
        Object.DontDestroyOnLoad(safeRangeObj);
        return new CustomObject("Safe Range", "ucs_safe", safeRangeObj,
            "Objects cannot be added by players within the Safe Range.");
    }

    private static GameObject CreateSafeRangeObject()
    {
        var safeRangeObj = new GameObject("UCS Safe");
        safeRangeObj.SetActive(false);
        // At the default scale of 5, WithinRange treats 2.5 as the radius.
        safeRangeObj.transform.localScale *= 5;
        safeRangeObj.transform.SetPositionZ(0.006f);
        safeRangeObj.AddComponent<SafeRange>();
        var trigger = safeRangeObj.AddComponent<CircleCollider2D>();
        trigger.isTrigger = true;
        trigger.radius = 1;
        safeRangeObj.AddComponent<SpriteRenderer>().sprite = SafeRangeSprite;
        return safeRangeObj;
    }

    public class SafeRange : PreviewableBehaviour
    {
        private SpriteRenderer _renderer;

        /// <summary>
        /// Previews skip all setup, and Update and the list hooks skip them too, so they never take
        /// part in range checks.
        /// </summary>
        private void Start()
        {
            if (isAPreview) return;
            // Detaches from a start or end parent but keeps its world position, so it stays where
            // it was placed.
            transform.SetParent(null, true);
            _renderer = GetComponent<SpriteRenderer>();
        }

        private void Update()
        {
            if (isAPreview) return;
            // Shown while editing or when no round is playing, and hidden during live play.
            _renderer.enabled = UcsEditManager.IsEditing || !UcsEditManager.IsPlaying;
        }

        public bool WithinRange(Vector2 pos)
        {
            // Uses half the X scale as the radius, e.g. a scale of 5 accepts points up to 2.5
            // away.
            return Vector2.Distance(transform.position, pos) <= transform.GetScaleX() / 2;
        }

        private void OnEnable()
        {
            if (!isAPreview) SafeRanges.Add(this);
        }

        private void OnDisable()
        {
            if (!isAPreview) SafeRanges.Remove(this);
        }
    }

    public class StartPoint : MonoBehaviour
    {
        public bool isRight;

        private void Start()
        {
            name = "ucs_start";
            // The RespawnMarker on this same object becomes the bench respawn in the current
            // scene, and the position with its facing becomes the hazard respawn.
            PlayerData.instance.SetBenchRespawn(GetComponent<RespawnMarker>(), GameManager.instance.sceneName, 0);
            PlayerData.instance.SetHazardRespawn(transform.position, isRight);
            StartPos = transform.position;
        }
    }

    public class EndPoint : MonoBehaviour
    {
        private ParticleSystem _confettiSystem;

        private void Start()
        {
            StartCoroutine(LoadConfetti());
        }

        private IEnumerator LoadConfetti()
        {
            // Waits until the scene asset is loaded, then attaches a copy at the goal's centre.
            yield return _confetti.Load();
            var confetti = _confetti.InstantiateAsset();
            confetti.transform.SetParent(transform);
            confetti.transform.localPosition = Vector3.zero;
            _confettiSystem = confetti.GetComponent<ParticleSystem>();
            var main = _confettiSystem.main;
            // Continuous emission is set to zero and the cap is raised, so confetti comes only
            // from Emit bursts and those are not cut short.
            main.maxParticles = 100000;
            var emission = _confettiSystem.emission;
            emission.rateOverTime = 0;
        }

        private void OnTriggerEnter2D(Collider2D collider)
        {
            // Ignored outside play, while editing, or once the round is decided, so a finish
            // counts at most once per round.
            if (!UcsEditManager.IsPlaying || UcsEditManager.IsEditing || UcsEditManager.RoundOver) return;
            if (!collider.GetComponent<HeroController>()) return;
            // The win is sent before the local flags change.
            Mp.UcsClientAddon.SendRoundInfo(true);

            UcsEditManager.RoundOver = true;
            UcsEditManager.DidWin = true;
            // A false value here marks a finish; Deactivate sets it to true after a loss.
            UcsEditManager.StartedSpectating = false;
            UcsEditManager.IsSpectating = true;
            HeroController.instance.vignette.gameObject.SetActive(false);
            StartCoroutine(EndControl());

            // Keeps the finished hero from taking further damage.
            PlayerData.instance.isInvincible = true;

            // Skipped if the confetti is still loading.
            if (_confettiSystem) _confettiSystem.Emit(200);
        }

        /// <summary>
        /// Waits on MiscUtils.FreeControl, then takes control away from the player.
        /// </summary>
        private static IEnumerator EndControl()
        {
            yield return MiscUtils.FreeControl(HeroController.instance);
            HeroController.instance.RelinquishControl();
        }
    }
}
