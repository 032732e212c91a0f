// Stand-in for the level-editor mod (every Architect.* namespace): categories holding a few stand-in
// objects, placements that spawn real copies or ghosts with their config values applied and travel as JSON,
// the level a user saved for a scene (spawned when the scene loads), the hooks that run hooked game
// methods, and a sign-in Account whose user info the host sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Architect.Config;
using Architect.Config.Types;
using Architect.Content.Custom;
using Architect.Content.Preloads;
using Architect.Editor;
using Architect.Editor.Scripting;
using Architect.Events.Blocks;
using Architect.Objects;
using Architect.Objects.Placeable;
using Architect.Placements.Placers;
using Architect.Storage;
using Architect.Utils;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Architect
{
    [BepInPlugin("com.belnono.architect", "Architect", "1.0.0")]
    public class ArchitectPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            GameManager.SceneLoaded += LevelLoader.Spawn;
            PreloadManager.HasPreloaded = true;
        }

        private void Update()
        {
            if (Settings.ToggleEditor.WasPressed) EditManager.TryToggle();
        }
    }
}

namespace Architect.Objects
{
    public abstract class SelectableObject
    {
        public abstract string GetName();
        public abstract Sprite GetUISprite();

        public virtual IEnumerator EnsureLoaded()
        {
            yield break;
        }
    }
}

namespace Architect.Objects.Tools
{
    public abstract class ToolObject(string id, Sprite sprite, int index) : SelectableObject
    {
        public abstract string GetDescription();
        public abstract void Click(Vector3 mousePosition, bool first);
        public override Sprite GetUISprite() => sprite;
    }
}

namespace Architect.Objects.Placeable
{
    public enum RotationGroup { None, Id, Single, Cardinal, RiggF, Diagonal }

    public abstract class PlaceableObject(string name, string id, GameObject prefab) : SelectableObject
    {
        public static readonly Dictionary<string, PlaceableObject> RegisteredObjects = [];
        public readonly GameObject Prefab = prefab;
        public float Rotation, ChildRotation, Tk2dRotation;
        public RotationGroup RotationGroup = RotationGroup.Cardinal;
        public bool Loaded { get; private set; }
        public List<ConfigType> ConfigGroup { get; protected set; } = [];
        public float ZPosition => Prefab.transform.position.z;
        public string GetId() => id;
        public override string GetName() => name;
        public RotationGroup GetRotationGroup() => RotationGroup;
        public override Sprite GetUISprite() => Prefab.GetComponent<SpriteRenderer>()?.sprite;

        /// <summary>The object's assets arrive a frame after they are first asked for.</summary>
        public override IEnumerator EnsureLoaded()
        {
            if (Loaded) yield break;
            yield return null;
            Loaded = true;
        }

        public Placements.ObjectPlacement PreparePlacement(Vector3 pos, string placementId, out string id)
        {
            id = placementId ?? Guid.NewGuid().ToString().Substring(0, 8);
            return new(this, pos, id, false, 0, 1, false, 0, [], [],
                ConfigGroup.Select(c => c.GetDefaultValue()).Where(v => v != null).ToArray());
        }
    }
}

namespace Architect.Objects.Categories
{
    public class Category(string name, int priority)
    {
        private readonly List<SelectableObject> _objects = [];
        public string Name => name;

        public void Add(SelectableObject obj)
        {
            _objects.Add(obj);
            if (obj is PlaceableObject placeable) PlaceableObject.RegisteredObjects[placeable.GetId()] = placeable;
        }

        public IEnumerable<SelectableObject> GetObjects() => _objects;
    }

    /// <summary>The editor's own categories, each holding a few stand-in objects of one blank sprite.</summary>
    public static class Categories
    {
        public static readonly List<Category> All = [];

        public static readonly Category Enemies = Make("Enemies", "Crawler", "Flier", "Spitter"),
            Abilities = Make("Abilities", "Double Jump Orb", "Dash Orb", "Heal Orb", "Mask Shard"),
            Hazards = Make("Hazards", "Saw Blade", "Falling Lava", "Thorns", "Lava"),
            Misc = Make("Misc", "Skull", "Large Skull", "Judge Statue", "Barrel"),
            Solids = Make("Solids", "Block", "Wall", "Pillar"),
            Interactable = Make("Interactable", "Soul Totem", "Silk Vines", "Breakable Pot", "Lever"),
            Platforming = Make("Platforming", "Platform", "Moving Platform", "Spring", "Bumper");

        public static Category RegisterCategory(string name, int priority)
        {
            var category = new Category(name, priority);
            All.Add(category);
            return category;
        }

        private static Category Make(string name, params string[] objects)
        {
            var category = RegisterCategory(name, 0);
            foreach (var objectName in objects)
            {
                var prefab = new GameObject(objectName);
                prefab.SetActive(false);
                Object.DontDestroyOnLoad(prefab);
                prefab.AddComponent<SpriteRenderer>().sprite = UIUtils.Square;
                prefab.AddComponent<PersistentBoolItem>();
                if (name == "Hazards")
                {
                    prefab.AddComponent<CircleCollider2D>().isTrigger = true;
                    prefab.AddComponent<DamageHero>().hazard = objectName.Contains("Lava");
                }
                category.Add(new CustomObject(objectName, objectName.ToLowerInvariant().Replace(' ', '_'), prefab, objectName));
            }
            return category;
        }
    }
}

namespace Architect.Objects.Groups
{
    public static class GroupUtils
    {
        public static List<ConfigType> Merge(List<ConfigType> first, List<ConfigType> second) => first.Concat(second).ToList();
    }
}

namespace Architect.Content.Custom
{
    public class CustomObject(string name, string id, GameObject prefab, string description) : PlaceableObject(name, id, prefab)
    {
        public CustomObject WithConfigGroup(List<ConfigType> group)
        {
            ConfigGroup = group;
            return this;
        }
    }

    public static class AbilityObjects
    {
        /// <summary>Set while an object that keeps the cold away is in play.</summary>
        public static bool FreezingDisabled;

        public static bool ShouldDisableFreezing() => (bool)HookUtils.Call(typeof(AbilityObjects),
            nameof(ShouldDisableFreezing), (Func<bool>)(() => FreezingDisabled));
    }
}

namespace Architect.Content.Preloads
{
    public static class PreloadManager
    {
        public static bool HasPreloaded;
    }
}

namespace Architect.Config
{
    public static class ConfigurationManager
    {
        public static readonly Dictionary<string, ConfigType> Types = [];

        public static ConfigType RegisterConfigType(ConfigType type) => Types[type.Id] = type;
    }
}

namespace Architect.Config.Types
{
    public abstract class ConfigType(string name, string id)
    {
        public string Name => name;
        public string Id => id;
        public abstract ConfigValue GetDefaultValue();
        public abstract ConfigValue Read(string text);
        public abstract void Apply(GameObject target, ConfigValue value);
    }

    public abstract class ConfigValue(ConfigType type)
    {
        public ConfigType Type => type;
        public abstract string Text { get; }
    }

    public class ConfigValue<T>(ConfigType type, T value) : ConfigValue(type)
    {
        public T GetValue() => value;
        public override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigType<T>(string name, string id, Action<GameObject, ConfigValue<T>> apply) : ConfigType(name, id)
    {
        private ConfigValue<T> _default;

        public ConfigType<T> WithDefaultValue(T value)
        {
            _default = new(this, value);
            return this;
        }

        public override ConfigValue GetDefaultValue() => _default;
        public override ConfigValue Read(string text) => new ConfigValue<T>(this, (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        public override void Apply(GameObject target, ConfigValue value) => apply(target, (ConfigValue<T>)value);
    }

    public class BoolConfigType(string name, string id, Action<GameObject, ConfigValue<bool>> apply) : ConfigType<bool>(name, id, apply);

    public class ChoiceConfigType(string name, string id, Action<GameObject, ConfigValue<int>> apply) : ConfigType<int>(name, id, apply)
    {
        /// <summary>The option names only label the editor's choices, which nothing here shows.</summary>
        public ChoiceConfigType WithOptions(params string[] options) => this;
    }
}

namespace Architect.Behaviour.Custom
{
    public class CustomTransitionPoint : MonoBehaviour;
}

namespace Architect.Behaviour.Utility
{
    public class PreviewableBehaviour : MonoBehaviour
    {
        public bool isAPreview;
    }

    public class FloatAnim : MonoBehaviour;
}

namespace Architect.Events.Blocks
{
    public class ScriptBlock;
}

namespace Architect.Editor.Scripting
{
    public class Comment;
}

namespace Architect.Editor
{
    public static class EditManager
    {
        public const float PixelsPerUnit = 50;
        public static readonly List<Func<bool>> ToggleChecks = [];
        public static float CurrentScale = 1;
        public static bool IsEditing, LoadPos;

        /// <summary>The world point under a screen point, around the camera.</summary>
        public static Vector3 GetWorldPos(Vector3 screen)
        {
            var camera = GameManager.instance.cameraCtrl.position;
            return new((screen.x - Screen.width / 2f) / PixelsPerUnit + camera.x,
                (screen.y - Screen.height / 2f) / PixelsPerUnit + camera.y, 0);
        }

        public static void TryToggle()
        {
            if (ToggleChecks.All(check => check())) IsEditing = !IsEditing;
        }
    }
}

namespace Architect.Placements
{
    public class LevelData(List<ObjectPlacement> placements, List<(int, int)> tilemapChanges, List<ScriptBlock> scriptBlocks,
        List<Comment> comments)
    {
        public List<ObjectPlacement> Placements { get; } = placements;
        public List<(int, int)> TilemapChanges { get; } = tilemapChanges;
        public List<ScriptBlock> ScriptBlocks { get; } = scriptBlocks;
        public List<Comment> Comments { get; } = comments;
    }

    [JsonConverter(typeof(ObjectPlacementConverter))]
    public class ObjectPlacement
    {
        private readonly PlaceableObject _object;
        private readonly Vector3 _pos;
        private readonly bool _flipped;
        private readonly float _rotation, _scale;
        private readonly ConfigValue[] _config;
        private GameObject _instance;

        public ObjectPlacement(PlaceableObject obj, Vector3 pos, string id, bool flipped, float rotation, float scale,
            bool locked, int layer, string[] broadcasters, string[] receivers, ConfigValue[] config)
        {
            (_object, _pos, ID, _flipped, _rotation, _scale, _config) = (obj, pos, id, flipped, rotation, scale, config);
        }

        public string ID { get; }

        /// <summary>A stand-in copy that does nothing: its previewable parts know they are previews.</summary>
        public GameObject PlaceGhost(Vector3 offset, bool tinted)
        {
            var go = Build(offset, true);
            if (tinted) go.AddComponent<PreviewUtils.Preview>();
            return go;
        }

        public GameObject SpawnObject(Vector3 offset) => Build(offset, false);

        private GameObject Build(Vector3 offset, bool ghost)
        {
            var go = Object.Instantiate(_object.Prefab);
            go.name = $"{_object.GetName()} ({ID})";
            go.transform.position = _pos + offset;
            go.transform.SetRotationZ(_rotation);
            go.transform.localScale = Vector3.Scale(go.transform.localScale, new(_flipped ? -_scale : _scale, _scale, 1));
            foreach (var b in go.GetComponentsInChildren<Behaviour.Utility.PreviewableBehaviour>()) b.isAPreview = ghost;
            foreach (var c in go.GetComponentsInChildren<Collider2D>()) c.enabled = !ghost;
            go.SetActive(true);
            foreach (var value in _config) value.Type.Apply(go, value);
            return _instance = go;
        }

        public void Destroy()
        {
            if (_instance) Object.Destroy(_instance);
        }

        public bool Touching(Vector3 mousePosition)
        {
            var p = EditManager.GetWorldPos(mousePosition);
            return _instance && _instance.GetComponentsInChildren<SpriteRenderer>().Any(r =>
                Math.Abs(p.x - r.bounds.center.x) <= r.bounds.size.x / 2 && Math.Abs(p.y - r.bounds.center.y) <= r.bounds.size.y / 2);
        }

        public void SetHoverColour() => Tint(new(.5f, .6f, 1));
        public void ClearHoverColour() => Tint(Color.white);

        private void Tint(Color colour)
        {
            if (_instance) foreach (var r in _instance.GetComponentsInChildren<SpriteRenderer>()) r.color = colour;
        }

        public class ObjectPlacementConverter : JsonConverter<ObjectPlacement>
        {
            public override void WriteJson(JsonWriter writer, ObjectPlacement value, JsonSerializer serializer) =>
                new JObject
                {
                    ["id"] = value.ID, ["object"] = value._object.GetId(),
                    ["pos"] = new JArray(value._pos.x, value._pos.y, value._pos.z), ["flipped"] = value._flipped,
                    ["rotation"] = value._rotation, ["scale"] = value._scale,
                    ["config"] = new JObject(value._config.Select(c => new JProperty(c.Type.Id, c.Text)))
                }.WriteTo(writer);

            public override ObjectPlacement ReadJson(JsonReader reader, Type objectType, ObjectPlacement existingValue,
                bool hasExistingValue, JsonSerializer serializer)
            {
                var o = JObject.Load(reader);
                var pos = o["pos"]!.ToObject<float[]>();
                return new(PlaceableObject.RegisteredObjects[(string)o["object"]], new(pos[0], pos[1], pos[2]), (string)o["id"],
                    (bool)o["flipped"], (float)o["rotation"], (float)o["scale"], false, 0, [], [],
                    ((JObject)o["config"])!.Properties().Select(p => ConfigurationManager.Types[p.Name].Read((string)p.Value)).ToArray());
            }
        }
    }
}

namespace Architect.Placements.Placers
{
    /// <summary>The levels users saved in the editor, one file a scene, spawned for real when the scene loads.</summary>
    public static class LevelLoader
    {
        private static string PathOf(string scene) => Path.Combine(Application.persistentDataPath, "Architect", scene + ".architect.json");

        public static void Save(string scene, Placements.LevelData level)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(scene))!);
            File.WriteAllText(PathOf(scene), JsonConvert.SerializeObject(level));
        }

        internal static void Spawn(string scene)
        {
            if (!File.Exists(PathOf(scene))) return;
            foreach (var placement in JsonConvert.DeserializeObject<Placements.LevelData>(File.ReadAllText(PathOf(scene)))!.Placements)
                placement.SpawnObject(default);
        }
    }
}

namespace Architect.Sharer
{
    public static class SharerManager
    {
        public static readonly Sprite Placeholder = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new(.5f, .5f));
    }
}

namespace Architect.Sharer.States
{
    /// <summary>Sign-in stand-in: no service is asked; the host sets the signed-in user's info.</summary>
    public static class Account
    {
        public class UserInfo
        {
            public string PfpUrl;
        }

        public static UserInfo CurrentUserInfo;

        public static IEnumerator PrepareUserInfo()
        {
            yield break;
        }
    }
}

namespace Architect.Storage
{
    public static class Settings
    {
        public static readonly PlayerAction Rotate = new(KeyCode.R), Flip = new(KeyCode.F), ToggleEditor = new(KeyCode.E);
    }
}

namespace Architect.Utils
{
    public static class HookUtils
    {
        private static readonly Dictionary<string, List<Delegate>> Hooks = [];
        private static readonly Dictionary<string, Delegate> Chains = [];
        public static event Action<HeroController> OnHeroAwake;

        internal static void RaiseHeroAwake(HeroController hero) => OnHeroAwake?.Invoke(hero);

        /// <summary>Hooks a method: the hook gets the original (or the next hook) first, then the method's arguments.</summary>
        public static void Hook(Type type, string method, Delegate hook)
        {
            var key = type.FullName + "." + method;
            if (!Hooks.TryGetValue(key, out var hooks)) Hooks[key] = hooks = [];
            hooks.Add(hook);
            Chains.Remove(key);
        }

        /// <summary>How a hooked method runs: the last hook added runs first.</summary>
        public static object Call(Type type, string method, Delegate orig, params object[] args)
        {
            var key = type.FullName + "." + method;
            if (!Chains.TryGetValue(key, out var chain))
            {
                chain = orig;
                if (Hooks.TryGetValue(key, out var hooks))
                    foreach (var hook in hooks) chain = Wrap(chain, hook);
                Chains[key] = chain;
            }
            try
            {
                return chain.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
                throw;
            }
        }

        private static Delegate Wrap(Delegate inner, Delegate hook)
        {
            var parameters = inner.GetType().GetMethod("Invoke")!.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var call = Expression.Invoke(Expression.Constant(hook), new Expression[] { Expression.Constant(inner) }.Concat(parameters));
            return Expression.Lambda(inner.GetType(), call, parameters).Compile();
        }
    }

    public static class MiscUtils
    {
        /// <summary>Waits until the hero has control and, when given, the condition holds.</summary>
        public static IEnumerator FreeControl(HeroController hero, Func<HeroController, bool> condition = null)
        {
            while (!hero.acceptingInput || condition != null && !condition(hero)) yield return null;
        }
    }

    public static class UIUtils
    {
        public static readonly Sprite Square = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 100, 100), new(.5f, .5f));

        public class Label : MonoBehaviour
        {
            public Text textComponent;
        }

        public static Image MakeImage(string name, GameObject parent, Vector2 pos, Vector2 anchorMin, Vector2 anchorMax, Vector2 size) =>
            Make(name, parent, pos, size).AddComponent<Image>();

        public static Label MakeLabel(string name, GameObject parent, Vector2 pos, Vector2 anchorMin, Vector2 anchorMax, int width, int height)
        {
            var go = Make(name, parent, pos, new(width, height));
            var label = go.AddComponent<Label>();
            label.textComponent = go.AddComponent<Text>();
            return label;
        }

        private static GameObject Make(string name, GameObject parent, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            return go;
        }

        public static void RemoveOffset(GameObject go) => go.transform.localPosition = Vector3.zero;
    }

    public static class PreviewUtils
    {
        /// <summary>Tints every sprite of the preview it sits on.</summary>
        public class Preview : MonoBehaviour
        {
            public Color Settings
            {
                get;
                set
                {
                    field = value;
                    foreach (var r in GetComponentsInChildren<SpriteRenderer>()) r.color = value;
                }
            }
        }
    }
}
