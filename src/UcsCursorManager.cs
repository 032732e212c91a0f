using Architect.Objects;
using Architect.Objects.Placeable;
using Architect.Utils;
using UnityEngine;

namespace UltimateChickenSpider;

/// <summary>
/// Keeps the local edit cursor: a GameObject carrying UcsEditorUI.UcsCursor and a preview of the picked
/// object, built the way UcsForeignCursor.Setup builds one.
/// </summary>
public static class UcsCursorManager
{
    /// <summary>
    /// Set when the picked object changes, so the next Refresh rebuilds the preview.
    /// </summary>
    public static bool ObjectChanged;

    /// <summary>
    /// The preview's renderers, which the safe-range check measures.
    /// </summary>
    public static MeshRenderer[] MeshRenderers = [];
    public static SpriteRenderer[] SpriteRenderers = [];

    /// <summary>
    /// The preview's tint; null while the cursor is the eraser.
    /// </summary>
    public static PreviewUtils.Preview CursorPreview;

    private static GameObject _cursor, _preview;

    /// <summary>
    /// Shows the cursor for the object, and applies CursorRot and CursorFlipped to it.
    /// </summary>
    public static void Refresh(SelectableObject obj)
    {
        if (!_cursor)
        {
            _cursor = new GameObject("[UCS] Cursor");
            Object.DontDestroyOnLoad(_cursor);
            _cursor.AddComponent<SpriteRenderer>();
            _cursor.AddComponent<UcsEditorUI.UcsCursor>();
            ObjectChanged = true;
        }

        _cursor.SetActive(true);

        if (ObjectChanged)
        {
            ObjectChanged = false;
            // In eraser mode the preview is the cursor itself, so it must not be destroyed.
            if (_preview && _preview != _cursor) Object.Destroy(_preview);

            var renderer = _cursor.GetComponent<SpriteRenderer>();
            if (obj is PlaceableObject placeable)
            {
                renderer.sprite = null;
                var go = placeable.PreparePlacement(Vector3.zero, null, out _).PlaceGhost(default, true);
                go.transform.SetParent(_cursor.transform);
                go.transform.localPosition = Vector3.zero;
                CursorPreview = go.GetComponentInChildren<PreviewUtils.Preview>();
                _preview = go;
            }
            else
            {
                renderer.sprite = UcsEraser.Instance.GetUISprite();
                CursorPreview = null;
                _preview = _cursor;
            }

            MeshRenderers = _preview.GetComponentsInChildren<MeshRenderer>();
            SpriteRenderers = _preview.GetComponentsInChildren<SpriteRenderer>();
        }

        _cursor.transform.SetRotation2D(UcsEditorUI.CursorRot);
        _cursor.transform.SetScaleX(UcsEditorUI.CursorFlipped ? -1 : 1);
    }
}
