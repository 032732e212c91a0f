/*
 * Runs the editor screens for a shared build round. Init builds one overlay canvas holding a
 * 15-tile object picker, a ten-slot player score panel and a name label that follows the mouse.
 * Open fills the tiles from Pool using the shared Seed, a tile click stores the pick in
 * _currentObject and sends its index, and FinishSelect hands that pick to the cursor manager.
 * UcsCursor then turns, flips, places or erases with the pick and broadcasts its pose, while
 * UcsForeignCursor mirrors the poses other players send. Init must run first, because every other
 * method dereferences the objects it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Architect.Editor;
using Architect.Objects;
using Architect.Objects.Categories;
using Architect.Objects.Groups;
using Architect.Objects.Placeable;
using Architect.Placements;
using Architect.Sharer;
using Architect.Storage;
using Architect.Utils;
using UltimateChickenSpider.Mp;
using UltimateChickenSpider.Mp.Data;
using UltimateChickenSpider.Picker;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Settings = Architect.Storage.Settings;
using Object = UnityEngine.Object;

namespace UltimateChickenSpider;

/// <summary>
/// Holds methods and whatever related to UCS editor UI.
/// </summary>
public static class UcsEditorUI
{
  /// <summary>
  /// Label that trails the pointer and shows the name of the hovered picker tile.
  /// </summary>
  public class NamePreview : MonoBehaviour
  {
    public Image img;
    public Text text;

    public string currentText;

    private Vector3 _offset;

    private void Update()
    {
      // Runs every frame, so the label keeps following the pointer while it is active.
      transform.position = Input.mousePosition + _offset;
    }

    /// <summary>
    /// Stores the text so a tile can later check whether the label still shows its name.
    /// </summary>
    public void UpdateText(string txt)
    {
      currentText = txt;
      text.text = txt;
      // Fits the black box to the text's preferred size plus 5 pixels of padding.
      img.rectTransform!.sizeDelta = new(text.preferredWidth + 5, text.preferredHeight + 5);

      // Shifts the label by its own width and height so it sits beside the pointer instead of
      // under it.
      _offset = img.rectTransform.sizeDelta;
      // Places the label at once, so it isn't drawn for a frame at its old position.
      Update();
    }
  }

  /// <summary>
  /// One row of the score panel; Init fills all its references.
  /// </summary>
  public class PlayerInfo : MonoBehaviour
  {
    public Image img; // profile pic

    public Image score;

    public Text userText, scoreText, newsText;
  }

  /// <summary>
  /// Handles object UI element selection and preview.
  /// </summary>
  public class ImageSelector : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler,
    IPointerExitHandler
  {
    /// <summary>
    /// generalPos is the tile's grid slot from Init and targetPos is that slot plus the jitter
    /// added in Open. time drives the entry animation and is reset to 0 on each open.
    /// </summary>
    public Vector2 generalPos, targetPos;
    public float time;

    public Image img;
    public int index;
    public SelectableObject Target;

    /// <summary>
    /// Records that the pointer entered before the animation ended, so the hover can be shown once
    /// it settles.
    /// </summary>
    private bool _in;

    [field: NonSerialized]
    public RectTransform RectTransform
    {
      get
      {
        // unity pls
        if (field) return field;
        return field = transform as RectTransform;
      }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      // time reaches 3 after one real second, since Update adds 3 per second; clicks before then
      // are ignored.
      if (time < 3) return;
      // Only one pick is allowed per opening; Open clears _currentObject again.
      if (_currentObject != null) return;

      _currentObject = Target;
      gameObject.SetActive(false);
      // The index is the grid number c from Init, and Select uses the same numbering to hide the
      // tile.
      UcsClientAddon.Send(index);
    }

    private void OnDisable()
    {
      // Hides the label if it is showing this tile's name, so a hidden tile leaves no label
      // behind.
      _in = false;
      OnPointerExit(null);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      if (time < 3)
      {
        _in = true;
        return;
      }

      // Clears the flag so Update's delayed call happens only once.
      _in = false;
      _namePreview.UpdateText(Target!.GetName());
      _namePreview!.gameObject.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      _in = false;
      if (time < 3) return;

      // Hides the label only if it still shows this tile's name, so leaving one tile after
      // entering another doesn't hide the new label.
      if (_namePreview.currentText == Target!.GetName()) _namePreview!.gameObject.SetActive(false);
    }

    private void Update()
    {
      // At 3 per second the animation below takes one second.
      time += Time.deltaTime * 3;

      var rect = RectTransform;
      // Shakes, then slides: from time 0 to 0.5 the tile moves left to x = -7, until 1.5 it moves
      // right to x = 7, until 2 it returns to 0, and from 2 to 3 it lerps to targetPos. For
      // example, at time 2.5 it is halfway to targetPos.
      rect.anchoredPosition = time switch
      {
        < 0.5f => new(-time * 14, 0), < 1.5f => new((time - 1) * 14, 0), < 2f => new((2 - time) * 14, 0),
        _ => Vector2.Lerp(Vector2.zero, targetPos, Mathf.Clamp01(time - 2))
      };

      // Shows the hover that arrived during the animation.
      if (_in && time >= 3) OnPointerEnter(null);
    }
  }

  private static readonly Sprite BoxSprite = ResourceUtils.LoadSpriteResource("box"),
    WinBoxSprite = ResourceUtils.LoadSpriteResource("win_box");

  /// <summary>
  /// Current edit seed.
  /// </summary>
  public static int Seed;

  /// <summary>
  /// Player count for the edit.
  /// </summary>
  public static int PlayerCount;

  /// <summary>
  /// Root canvas, picker panel and score panel, all created in Init.
  /// </summary>
  private static GameObject _ui, _selector, _playerInfo;
  private static NamePreview _namePreview;

  /// <summary>
  /// The pick for this round: set by a tile click, cleared by Open, and read by EnableCursor and
  /// UcsCursor.
  /// </summary>
  private static SelectableObject _currentObject;
  /// <summary>
  /// Placement now tinted as the eraser's hover target, so its tint can be cleared when the hover
  /// moves.
  /// </summary>
  private static ObjectPlacement _bluePlacement;

  /// <summary>
  /// Source of picker draws for Open. Each category comes with its own number. The Abilities,
  /// Hazards and Platforming predicates return true for every name except those listed, while the
  /// Misc and Interactable predicates return true only for the listed names or substrings.
  /// </summary>
  private static readonly Pool Pool = new(
    new EraserElement(),
    new CategoryElement(Categories.Enemies, 200),

    // Abilities
    new CategoryElement(Categories.Abilities, 20, s => s is not ("Silk Heart" or "Mask Shard" or "Spool Fragment" or
      "Frost Binding")),

    // Hazards
    new CategoryElement(Categories.Hazards, 800, s => s is not
      ("Lava" or "Pilgrim Trap Spike" or "Stake Trap" or "Spike Ball" or "Groal's Spike Ball" or "Rubble Field" or
        "Void Tendrils" or "Craw Chain" or "Junk Pipe" or "Voltring" or "Void Tsunami" or "Frost" or "Coral Spike S"
        or "Coral Spike L" or "Sickle Trap")),

    // Misc - basically removes problematic game objects
    new CategoryElement(Categories.Misc, 140, s => s.Contains("Statue") || s.Contains("Blob") || s is "Skull"
      or "Large Skull" or "Lifeblood Cocoon" or "Judge Statue" or "Coal Bucket" or "Coldshard" or "Floating Coldshard"
      or "Weaver Heat Lamp S" or "Weaver Heat Lamp L" or "Coal Lamp" or "Maggot Sack" or "Body Sack" or "Kratt"
      or "Shaman Shell S" or "Shaman Shell M" or "Shaman Shell L" or "Lily Pad / Nuphar" or "Hornet Cocoon"
      or "Silk Sphere" or "Breakable Wall A" or "Breakable Wall B" or "Breakable Window" or "Cloth (Ally)"
      or "Crystal Barrel" or "Breakable Crystal" or "Winged Lifeseed"),
    new CategoryElement(Categories.Solids, 160),

    // Interactible - removes more problematic objects
    new CategoryElement(Categories.Interactable, 25, s => s.Contains("Retainer") || s.Contains("Soul Totem") ||
                                                          s.Contains("Breakable") ||
                                                          s is "Silk Vines" or "Falling Exploding Rock"
                                                            or "Temporary Gate" or "Coral Nut" or "Clover Plant"
                                                            or "Collapsing Bone Platform"
                                                            or "Collapsing Underworks Platform" or "Soul Vial"
                                                            or "One Way Wall" or "Exploding Wall"),
    new CategoryElement(Categories.Platforming, 500, s => s is not
      ("Magma Rocks" or "Clover Pod" or "Bumper" or "Slope Area" or "Water Area"))
  );

  /// <summary>
  /// Ten rows, filled by Init in row-major order (index = row * 2 + column).
  /// </summary>
  private static readonly List<PlayerInfo> InfoLines = [];

  private static readonly List<ImageSelector> Images = [];
  /// <summary>
  /// One mirrored cursor per player id from the server, created on that player's first packet and
  /// reused after that.
  /// </summary>
  private static readonly Dictionary<ushort, UcsForeignCursor> ForeignCursors = [];

  // texture caches
  private static readonly Dictionary<string, Sprite> Cache = [];

  /// <summary>
  /// Cursor rotation.
  /// </summary>
  public static float CursorRot;

  /// <summary>
  /// Whether the cursor is flipped or not.
  /// </summary>
  public static bool CursorFlipped;

  /// <summary>
  /// Initialises the UI.
  /// </summary>
  public static void Init()
  {
    // create top-level canvas
    _ui = new("[UCS] UI");
    // The UI survives scene loads, so Init builds it once.
    Object.DontDestroyOnLoad(_ui);

    var canvas = _ui.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;

    var scaler = _ui.AddComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    // Expand keeps the whole reference layout on screen at any aspect ratio.
    scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

    _ui.AddComponent<GraphicRaycaster>();

    // create selection help menu
    var selector = UIUtils.MakeImage("Selector", _ui, Vector2.zero, new(0.5f, 0.5f), new(0.5f, 0.5f), new(200, 200));
    selector.preserveAspect = true;
    selector.sprite = BoxSprite;

    _selector = selector.gameObject;
    UIUtils.RemoveOffset(_selector);
    _selector.SetActive(false);

    var rect = (_selector.transform as RectTransform)!;
    rect.sizeDelta = new(800, 200);

    // Builds a 5 by 3 grid of 250-pixel cells. c counts down each column, so c = (i + 2) * 3 + (j
    // + 1); for example, the centre cell (i = 0, j = 0) is number 7.
    for (int i = -2, c = 0; i <= 2; i++)
    for (var j = -1; j <= 1; j++, c++)
    {
      var imgParent = UIUtils.MakeImage($"Object {c}", _selector, Vector2.zero, new(0.5f, 0.5f), new(0.5f, 0.5f),
        new(250, 250));
      imgParent.preserveAspect = true;

      var img = imgParent.gameObject.AddComponent<ImageSelector>();
      img.img = imgParent;
      img.index = c;
      img.generalPos = new(i * 250, j * 250);

      Images.Add(img);
    }

    // add cursor handling
    HookUtils.Hook(typeof(InputHandler), nameof(InputHandler.SetCursorVisible), (Action<Action<InputHandler, bool>,
      InputHandler, bool>)EnableCursor);

    // user info panel
    var player = UIUtils.MakeImage("User Info", _ui, Vector2.zero, new(0.5f, 0.5f), new(0.5f, 0.5f), new(200, 200));
    player.preserveAspect = true;
    player.sprite = WinBoxSprite;

    _playerInfo = player.gameObject;
    UIUtils.RemoveOffset(_playerInfo);
    _playerInfo.SetActive(false);

    // 5 rows by 2 columns gives the ten slots that ShowInfo fills.
    const int infoCount = 5;
    for (int i = 0; i < infoCount; i++)
    for (int j = 0; j < 2; j++)
    {
      var obj = new GameObject($"User {i}");
      obj.transform.SetParent(_playerInfo.transform);
      UIUtils.RemoveOffset(obj);

      // Columns sit at x = -360 and x = 50; rows at y = 170, 85, 0, -85 and -170, top to bottom.
      var x = -360 + j * 410;
      var y = (2 - i) * 85;

      var info = obj.AddComponent<PlayerInfo>();

      var bg = UIUtils.MakeImage("Score Bg", obj, new(x + 192, y), new(.5f, .5f), new(.5f, .5f), new(650, 100));
      bg.sprite = UIUtils.Square!;
      bg.color = new(.588f, .294f, 0, .2f);

      var score = UIUtils.MakeImage("Score", obj, new(x + 30, y), new(.5f, .5f), new(.5f, .5f), new(0, 80));
      score.sprite = UIUtils.Square!;
      // A left pivot makes the bar grow rightward from its start as ShowInfo sets its width.
      score.rectTransform.pivot = new(0, .5f);

      info.score = score;

      var img = UIUtils.MakeImage("Profile", obj, new(x, y), new(.5f, .5f), new(.5f, .5f), new(120, 120));
      img.preserveAspect = true;

      info.img = img;

      var nameText = UIUtils.MakeLabel("Name", obj, new(x, y - 5), new(0.5f, 0.5f), new(0.5f, 0.5f), 80, 80);
      nameText.textComponent.color = Color.black;
      nameText.textComponent.fontSize = 12;
      nameText.textComponent.alignment = TextAnchor.LowerCenter;

      info.userText = nameText.textComponent;

      var pointsText = UIUtils.MakeLabel("ScoreText", obj, new(x + 80, y), new(0.5f, 0.5f), new(0.5f, 0.5f), 80, 80);
      pointsText.textComponent.color = Color.black;
      pointsText.textComponent.fontSize = 12;
      pointsText.textComponent.alignment = TextAnchor.MiddleLeft;
      // Moves the text after the bar so it draws on top of it.
      pointsText.transform.SetAsLastSibling();

      info.scoreText = pointsText.textComponent;

      var newsText = UIUtils.MakeLabel("NewsText", obj, new(x + 300, y), new(0.5f, 0.5f), new(0.5f, 0.5f), 80, 80);
      newsText.textComponent.color = Color.black;
      newsText.textComponent.fontSize = 12;
      newsText.textComponent.alignment = TextAnchor.MiddleRight;
      newsText.transform.SetAsLastSibling();

      info.newsText = newsText.textComponent;

      InfoLines.Add(info);
    }

    (_playerInfo.transform as RectTransform)!.sizeDelta = new(800, 600);

    // name preview
    var namePreviewImg = UIUtils.MakeImage("Name Preview", _ui, Vector2.zero, new(0.5f, 0.5f), new(0.5f, 0.5f),
      new(10, 10));
    // The label sits under the pointer, so it must not catch raycasts; otherwise it would steal
    // the enter and exit events from the tiles.
    namePreviewImg!.raycastTarget = false;
    namePreviewImg.color = Color.black;
    namePreviewImg.sprite = UIUtils.Square;

    _namePreview = namePreviewImg.gameObject.AddComponent<NamePreview>();
    _namePreview.img = namePreviewImg;
    _namePreview.text = UIUtils.MakeLabel("Text", _namePreview.gameObject, Vector2.zero, new(0.5f, 0.5f),
      new(0.5f, 0.5f), 80, 80).textComponent;
    _namePreview.text.fontSize = 24;
    _namePreview.text.raycastTarget = false;
    _namePreview.text.alignment = TextAnchor.MiddleCenter;

    _namePreview.gameObject.SetActive(false);
  }

  /// <summary>
  /// Called when the server tells us to open.
  /// </summary>
  public static void DoOpen()
  {
    // Open yields while objects load, so it has to run as a coroutine on the plugin.
    UltimateChickenSpiderPlugin.Instance.StartCoroutine(Open());
  }

  private static IEnumerator Open()
  {
    // Opens a new pick round; OnPointerClick accepts a click only while this is null.
    _currentObject = null;

    var selected = new List<SelectableObject>();

    // Every random step below flows from Seed, so the same Seed and PlayerCount repeat the same
    // tiles and jitter, provided Pool.Generate and the loading waits also repeat.
    UnityEngine.Random.InitState(Seed);
    // 15 = 3x5
    // based on players
    int enableCount = Math.Min(Math.Max(PlayerCount, 8) + UnityEngine.Random.RandomRangeInt(1, 4), 15);
    // random selection based on said selection
    var enable = new HashSet<int>();
    while (enable.Count < enableCount) enable.Add(UnityEngine.Random.RandomRangeInt(0, 15));

    Seed++;

    for (var i = 0; i < 15; i++)
    {
      var selector = Images[i];

      if (!enable.Contains(i))
      {
        selector.gameObject.SetActive(false);
        continue;
      }

      selector.time = 0;
      selector.RectTransform!.anchoredPosition = Vector2.zero;
      selector.targetPos = selector.generalPos + new Vector2(UnityEngine.Random.Range(-35f, 35f),
        UnityEngine.Random.Range(-35f, 35f));

      var img = selector.img;

      // Reseeding after each Generate makes the reroll test depend only on the current Seed.
      SelectableObject selectable = Pool.Generate(Seed);
      UnityEngine.Random.InitState(Seed);
      // try another selection if already selected
      while (selected.Contains(selectable)
             // or at random, to increase rarity of some objects
             || UnityEngine.Random.value > 0.8f)
      {
        Seed++;
        selectable = Pool.Generate(Seed);
        UnityEngine.Random.InitState(Seed);
      }

      selected.Add(selectable);

      selector.Target = selectable;

      // The sprite can only be read after the object has loaded.
      if (selectable is PlaceableObject { Loaded: false }) yield return selectable.EnsureLoaded();

      img.sprite = selectable.GetUISprite();

      var rot = 0f;
      // Tiles show the sprite at half scale; the switch below flips it by making a scale negative.
      img.transform.SetScaleX(.5f);
      img.transform.SetScaleY(.5f);

      if (selectable is PlaceableObject placeable)
        switch (placeable.GetUISprite().packingRotation)
        {
          case SpritePackingRotation.FlipHorizontal:
            img.transform.SetScaleX(-.5f);
            break;
          case SpritePackingRotation.FlipVertical:
            img.transform.SetScaleY(-.5f);
            break;
          case SpritePackingRotation.Rotate180:
            rot += 180;
            break;
        }

      // also add preset rotation
      if (selectable is PlaceableObject obj) rot += obj.Rotation + obj.ChildRotation + obj.Tk2dRotation;

      // The sprite's packing rotation and the object's preset rotations add up, so the icon
      // matches the object's default pose.
      img.transform.SetRotationZ(rot);

      selector.gameObject.SetActive(true);
      // Moves the seed on so the next tile's Generate call starts from a new value.
      Seed++;
    }

    // The panel appears only after every tile is ready, which may take several frames.
    _selector.SetActive(true);
  }

  private static void EnableCursor(Action<InputHandler, bool> orig, InputHandler self, bool value)
  {
    // While editing with a pick in hand and the game unpaused, the system cursor is hidden so the
    // object preview stands in for it. Otherwise editing forces the cursor visible whatever value
    // was requested. Outside editing, the call passes through unchanged.
    if (UcsEditManager.IsEditing)
    {
      if (!GameManager.instance!.isPaused && _currentObject != null)
      {
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.None;
      }
      else orig(self, true);
    }
    else orig(self, value);
  }

  public static void Select(int index)
  {
    Images[index].gameObject.SetActive(false);
  }

  public static void Close()
  {
    _selector.SetActive(false);
    _namePreview.gameObject.SetActive(false);
  }

  public static void FinishSelect()
  {
    UltimateChickenSpiderPlugin.Instance.StartCoroutine(DoFinishSelect());
  }

  private static IEnumerator DoFinishSelect()
  {
    // Waits one second before the picker closes and placing starts.
    yield return new WaitForSeconds(1);
    PlayerData.instance!.disablePause = false;
    _selector!.SetActive(false);
    _namePreview!.gameObject.SetActive(false);
    // Each new pick starts unturned and unflipped.
    CursorRot = 0.0f;
    CursorFlipped = false;
    UcsCursorManager.ObjectChanged = true;
    RefreshCursor();
  }

  private static void RefreshCursor()
  {
    UcsCursorManager.Refresh(_currentObject);
  }

  private static void CreateForeignCursor(ushort id)
  {
    // Tinted the same colour as the ghost previews in UcsForeignCursor.Setup.
    var obj = new GameObject($"[Architect] Foreign Cursor ({id})");
    Object.DontDestroyOnLoad(obj);

    var cursor = obj.AddComponent<UcsForeignCursor>();
    cursor.renderer = obj.AddComponent<SpriteRenderer>();
    cursor.renderer.color = new(.2f, .8f, 1, .6f);

    ForeignCursors[id] = cursor;
  }

  /// <summary>
  /// Called when the server sends data of other cursors.
  /// </summary>
  public static IEnumerator UpdateForeignCursor(CursorInfoPacket data)
  {
    if (!ForeignCursors.ContainsKey(data.Id)) CreateForeignCursor(data.Id);

    // An id that isn't registered leaves obj null, and Setup then shows the eraser icon; UcsCursor
    // sends "eraser" in that case.
    var got = PlaceableObject.RegisteredObjects.TryGetValue(data.ObjectID, out var obj);
    if (got) yield return obj!.EnsureLoaded();

    var cursor = ForeignCursors[data.Id];
    cursor.gameObject.SetActive(true);
    cursor.Setup(obj);
    cursor.UpdatePreview(data);
  }

  /// <summary>
  /// Shows player info.
  /// </summary>
  public static void ShowInfo(List<(string name, string pic, int points, string news)> userInfo)
  {
    // sort names alphabetically
    userInfo.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.InvariantCulture));

    _playerInfo.SetActive(true);
    // Only the first ten users are shown; any unused slots are hidden.
    for (int i = 0; i < 10; i++)
    {
      if (i < userInfo.Count)
      {
        var user = userInfo[i];

        var info = InfoLines[i];
        info.gameObject.SetActive(true);
        info.userText.text = user.name;

        var target = UcsConfig.CurrentSettings!.targetPoints;

        info.scoreText.text = $"{user.points} / {target}";
        info.newsText.text = user.news;

        // The bar scales linearly to 640 pixels at the target; for example, 4 points with a target
        // of 10 gives 256.
        info.score.rectTransform.sizeDelta = new(640f * user.points / target, 80);

        DoGetSprite(user.pic, info.img, info.score);
      }
      else InfoLines[i].gameObject.SetActive(false);
    }
  }

  private static void DoGetSprite(string url, Image apply, Image colour)
  {
    // Gives each image its own coroutine host. Stopping it first cancels an earlier download, so a
    // slow old request cannot overwrite a newer picture.
    SpriteURL sUrl = apply.gameObject.GetOrAddComponent<SpriteURL>();
    sUrl.StopAllCoroutines();
    sUrl.StartCoroutine(GetSprite(url, apply, colour));
  }

  private static IEnumerator GetSprite(string url, Image apply, Image colour)
  {
    if (Cache.TryGetValue(url, out var sprite))
    {
      apply.sprite = sprite;
      // get average colour
      var tex = apply.sprite.texture;
      // Reads the first pixel of the smallest mip level; with a full mip chain that level is 1x1
      // and holds the texture's average colour.
      colour.color = tex.GetPixels(tex.mipmapCount - 1)[0];
      yield break;
    }

    // placeholder
    apply.sprite = SharerManager.Placeholder;
    // Shows the placeholder while the download runs.
    apply.color = Color.white;

    // The request is disposed when the coroutine ends, including when it is stopped.
    using var www = UnityWebRequestTexture.GetTexture(url);
    www.timeout = 30;
    yield return www.SendWebRequest();

    if (www.result == UnityWebRequest.Result.Success)
    {
      var tex = DownloadHandlerTexture.GetContent(www);
      // send placeholder if the size is invalid
      if (tex.width < 1 || tex.height < 1) apply.sprite = SharerManager.Placeholder;
      else
      {
        apply.sprite = Cache[url] = Sprite.Create(tex, new(0, 0, tex.width, tex.height), new());
        colour.color = tex.GetPixels(tex.mipmapCount - 1)[0];
      }
    }
    // placeholder texture
    else apply.sprite = SharerManager.Placeholder;
  }

  /// <summary>
  /// Hides player info.
  /// </summary>
  public static void HideInfo() => _playerInfo.SetActive(false);

  /// <summary>
  /// Hides the object select UI.
  /// </summary>
  public static void HideSelect()
  {
    _selector.SetActive(false);
    _namePreview.gameObject.SetActive(false);
  }

  public static void HideForeignCursor(ushort id)
  {
    // Unknown ids are ignored.
    if (!ForeignCursors.TryGetValue(id, out var cursor)) return;
    cursor.gameObject.SetActive(false);
  }

  public static void HideForeignCursors()
  {
    foreach (var cursor in ForeignCursors.Values) cursor.gameObject.SetActive(false);
  }

  /// <summary>
  /// Empty component; it exists only to run and stop the picture downloads for one image.
  /// </summary>
  public class SpriteURL : MonoBehaviour;

  /// <summary>
  /// UCS edit cursor.
  /// </summary>
  public class UcsCursor : MonoBehaviour
  {
    /// <summary>
    /// Added to the world position under the mouse each frame.
    /// </summary>
    public Vector3 offset;

    private void Update()
    {
      // rotation
      var obj = _currentObject as PlaceableObject;
      // Rotation needs a placeable pick; the eraser has none.
      if (Settings.Rotate.IsPressed && obj != null)
      {
        var rotGroup = obj.GetRotationGroup();
        float add;
        // The Id group turns smoothly at 60 degrees per second while the key is held; the other
        // groups step once per press by their group angle.
        if (rotGroup == RotationGroup.Id && Settings.Rotate.IsPressed) add = Time.deltaTime * 60;
        else if (Settings.Rotate.WasPressed)
          add = rotGroup switch
          {
            RotationGroup.Single => 180,
            RotationGroup.Cardinal => 90,
            RotationGroup.RiggF => 90,
            RotationGroup.Diagonal => 45,
            _ => 0
          };
        else add = 0;

        // Holding left Shift turns the other way. CursorRot is not wrapped to the 0 to 360 range.
        if (Input.GetKey(KeyCode.LeftShift)) add = -add;
        var newRot = CursorRot + add;

        // this is a known issue with rigg group objects
        if (rotGroup == RotationGroup.RiggF && Mathf.Approximately(newRot, 180.0f)) newRot = 270;

        CursorRot = newRot;
        RefreshCursor();
      }

      if (Settings.Flip.WasPressed)
      {
        CursorFlipped = !CursorFlipped;
        RefreshCursor();
      }

      // Runs every frame, so the preview stays locked to the mouse in world space.
      transform.position = EditManager.GetWorldPos(Input.mousePosition) + offset;

      // we have stopped editing
      if (!UcsEditManager.IsEditing) gameObject.SetActive(false);

      // send cursor info to other players
      var id = obj != null ? obj.GetId() : "eraser";
      // Broadcasts the pose every frame, and UpdateForeignCursor mirrors it on the other clients.
      UcsClientAddon.SendCursorInfo(id, transform.GetRotation2D(), transform.position, transform.localScale);

      // A pick that is not a PlaceableObject, or no pick at all, acts as the eraser.
      if (_currentObject is not PlaceableObject placeable)
      {
        // eraser handling
        // highlight object
        var placement = UcsEditManager.CurrentEdits.Placements.FirstOrDefault(plcmt => plcmt.Touching(Input.mousePosition));
        if (!ReferenceEquals(_bluePlacement, placement))
        {
          _bluePlacement?.ClearHoverColour();
          _bluePlacement = placement;
          _bluePlacement?.SetHoverColour();
        }

        if (placement == null) return;

        if (Input.GetMouseButtonDown(0))
        {
          // The cursor hides after one erase, and the same happens after one placement below.
          gameObject.SetActive(false);
          UcsClientAddon.DoErase(placement);
        }

        return;
      }

      // place object
      if (Input.GetMouseButtonDown(0))
      {
        var pos = EditManager.GetWorldPos(Input.mousePosition);
        // Keeps the mouse x and y but uses the object's own depth.
        pos.z = placeable.ZPosition;

        // check if touching any of the safe ranges - if so, don't place, it may be dangerous
        if (UcsObjects.SafeRanges.Any(o =>
              UcsCursorManager.MeshRenderers.Any(m =>
              {
                // null
                if (!m) return false;

                // check for objects that we don't want to consider part of the object
                if ((m.name.Contains("haze", StringComparison.InvariantCultureIgnoreCase) ||
                     m.name.Contains("fader", StringComparison.InvariantCultureIgnoreCase) ||
                     m.name.Contains("glow", StringComparison.InvariantCultureIgnoreCase) ||
                     m.name.Contains("cutout", StringComparison.InvariantCultureIgnoreCase))
                    || m.name.Contains("light", StringComparison.InvariantCultureIgnoreCase))
                  return false;

                var pos = m.bounds.ClosestPoint(o.transform.position);
                if (_currentObject.GetName() == "Falling Lava") pos.y = o.transform.GetPositionY();

                return o && o.WithinRange(pos);
              }) || UcsCursorManager.SpriteRenderers.Any(m =>
              {
                // null
                if (!m) return false;

                // check for objects that we don't want to consider part of the object
                if ((m.name.Contains("haze", StringComparison.InvariantCultureIgnoreCase) ||
                     m.name.Contains("fader", StringComparison.InvariantCultureIgnoreCase) ||
                     m.name.Contains("glow", StringComparison.InvariantCultureIgnoreCase) ||
                     m.name.Contains("cutout", StringComparison.InvariantCultureIgnoreCase))
                    || m.name.Contains("light", StringComparison.InvariantCultureIgnoreCase))
                  return false;

                var pos = m.bounds.ClosestPoint(o.transform.position);
                if (_currentObject.GetName() == "Falling Lava") pos.y = o.transform.GetPositionY();

                return o && o.WithinRange(pos);
              })))
        {
          // blink the cursor to indicate dangerous placement
          StartCoroutine(BlinkRed());
          // The placement is cancelled; the cursor stays active so the player can try elsewhere.
          return;
        }

        // add the object
        gameObject.SetActive(false);
        // The id is the first 8 characters of a new GUID followed by " [UCS]". Configs without a
        // default value are dropped.
        var placement = new ObjectPlacement(placeable, pos, Guid.NewGuid().ToString().Substring(0, 8) + " [UCS]",
          CursorFlipped,
          CursorRot,
          1, false, 0, [], [],
          placeable.ConfigGroup
            .Select(cfg => cfg.GetDefaultValue()).Where(dv => dv != null).ToArray());

        UcsClientAddon.DoPlace(placement);
      }
    }

    private static IEnumerator BlinkRed()
    {
      // Ramps from white toward red in steps of 0.1, each at least one frame long; the steps stop
      // short of full red.
      for (float f = 0f; f < 1.0f; f += 0.1f)
      {
        var c = Color.Lerp(Color.white, Color.red, f);
        UcsCursorManager.CursorPreview!.Settings = new(c.r, c.g, c.b, 1);
        yield return new WaitForSeconds(0.01f);
      }

      for (float f = 0f; f < 1f; f += 0.1f)
      {
        var c = Color.Lerp(Color.red, Color.white, f);
        UcsCursorManager.CursorPreview!.Settings = new(c.r, c.g, c.b, 1);
        yield return new WaitForSeconds(0.01f);
      }

      // The loop also stops short of full white, so this line sets plain white exactly.
      UcsCursorManager.CursorPreview!.Settings = new(1, 1, 1, 1);
    }
  }

  /// <summary>
  /// UCS foreign cursor.
  /// </summary>
  private class UcsForeignCursor : MonoBehaviour
  {
    /// <summary>
    /// Either a ghost copy of the object or this GameObject itself when showing the eraser;
    /// UpdatePreview moves whichever it is.
    /// </summary>
    public GameObject preview;
    public SpriteRenderer renderer;

    private PlaceableObject _obj;

    private void Update()
    {
      if (!UcsEditManager.IsEditing)
        gameObject.SetActive(false);
    }

    public void Setup(PlaceableObject obj)
    {
      // Rebuilding is skipped when the object is the same and the preview still exists.
      if (obj == _obj && preview) return;
      _obj = obj;

      // Destroys an old ghost but never this GameObject, which is the preview in eraser mode.
      if (preview && preview != gameObject) Object.Destroy(preview);

      if (obj != null)
      {
        // Clears the eraser icon so only the ghost shows.
        renderer.sprite = null;
        var placement = obj.PreparePlacement(Vector3.zero, null, out _);
        // The ghost is built at the origin and parented here, then UpdatePreview moves it into
        // place.
        var go = placement.PlaceGhost(default, true);
        go.transform.SetParent(transform);
        go.GetComponentInChildren<Architect.Utils.PreviewUtils.Preview>().Settings = new(.2f, .8f, 1, .6f);
        preview = go;
      }
      else
      {
        preview = gameObject;
        renderer.sprite = UcsEraser.Instance.GetUISprite();
      }
    }

    public void UpdatePreview(CursorInfoPacket data)
    {
      // Unity's bool test also treats a destroyed preview as missing.
      if (!preview) return;
      preview.transform.position = new(data.Pos.Item1, data.Pos.Item2, data.Pos.Item3);
      preview.transform.SetRotation2D(data.Rotation);
      preview.transform.localScale = new(data.Scale.Item1, data.Scale.Item2, data.Scale.Item3);
    }
  }
}
