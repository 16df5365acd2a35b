/*
 * Keeps a UI label over a world-space target, running in edit mode as well as play mode. Each
 * LateUpdate projects the target to screen space, lifts it by a pixel offset, optionally clamps it
 * inside the screen, and converts it into canvas-local coordinates. The label is hidden through
 * CanvasGroup alpha when the target is behind the camera or the conversion fails. SetName sets the
 * text and the team colour. TryGetScreenBounds builds a screen rectangle from renderer bounds
 * corners.
 */
using AIGame.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
class WorldToScreenFollower : MonoBehaviour
{
    [Header("Placement")] [SerializeField] float pixelYOffset = 12f;
    [SerializeField] bool clampToScreen = true;
    [SerializeField] Vector2 clampPadding = new(8, 8);

    internal Transform target;

    Canvas uiCanvas;
    Camera worldCamera;
    [SerializeField] Color redTeamColor;
    [SerializeField] Color blueTeamColor;

    [SerializeField] TMP_Text txtName;

    RectTransform rect, canvasRect;
    CanvasGroup group;

    void Awake()
    {
        rect = (RectTransform)transform;
        group = GetComponent<CanvasGroup>();
        if (!uiCanvas) uiCanvas = GetComponentInParent<Canvas>();
        if (!worldCamera) worldCamera = Camera.main;
        if (uiCanvas) canvasRect = (RectTransform)uiCanvas.transform;
        // Centring anchors and pivot puts the label's middle on the computed local point.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one * .5f;
    }

    void LateUpdate()
    {
        if (!target || !uiCanvas || !worldCamera) return;

        Vector3 sp = worldCamera.WorldToScreenPoint(target.position);
        // A z at or behind the camera plane would give a mirrored screen position, so the label is
        // hidden instead.
        if (sp.z <= 0)
        {
            SetVisible(false);
            return;
        }

        Vector2 screen = new(sp.x, sp.y + pixelYOffset);

        if (clampToScreen)
        {
            // Example: with a width of 1920 and padding 8, x is kept in [8, 1912], so a target at
            // x = -50 is drawn at 8.
            screen.x = Mathf.Clamp(screen.x, clampPadding.x, Screen.width - clampPadding.x);
            screen.y = Mathf.Clamp(screen.y, clampPadding.y, Screen.height - clampPadding.y);
        }

        // Overlay canvases need a null camera for the conversion; other render modes use the
        // canvas camera.
        Camera cam = uiCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : uiCanvas.worldCamera;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRect, screen, cam, out var local))
        {
            rect.localPosition = local;
            SetVisible(true);
        }
        else
        {
            SetVisible(false);
        }
    }

    internal void SetName(string name, Team team)
    {
        txtName.text = name;
        // Teams other than Red and Blue leave the current text colour unchanged.
        switch (team)
        {
            case Team.Red:
                txtName.color = redTeamColor;
                break;
            case Team.Blue:
                txtName.color = blueTeamColor;
                break;
        }
    }

    void SetVisible(bool v)
    {
        // Visibility changes only alpha, and does nothing without a CanvasGroup.
        if (group) group.alpha = v ? 1f : 0f;
    }

    bool TryGetScreenBounds(Transform root, Camera cam, out Vector2 min, out Vector2 max)
    {
        // Starting at opposite infinities lets the first accepted point set both min and max.
        min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        bool any = false;

        var renderers = root.GetComponentsInChildren<Renderer>();
        if (renderers.Length > 0)
        {
            foreach (var r in renderers)
            {
                if (!r || !r.enabled) continue;

                // Use world-space bounds corners (8) – cheap and good enough for screen rects.
                Bounds b = r.bounds;
                Vector3 e = b.extents, c = b.center;
                // Each axis takes -1 and +1; with centre (0,0,0) and extents (1,2,3), the corners
                // run from (-1,-2,-3) to (1,2,3).
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 corner = c + Vector3.Scale(e, new Vector3(x, y, z));
                            AccumulateRendererOrPoint(corner, cam, ref any, ref min, ref max);
                        }
            }
        }

        // Returns false when no enabled renderer has a corner in front of the camera; min and max
        // then stay infinite.
        return any;
    }

    void AccumulateRendererOrPoint(Vector3 world, Camera cam, ref bool any, ref Vector2 min, ref Vector2 max)
    {
        Vector3 sp = cam.WorldToScreenPoint(world);
        // Points behind the camera are left out, so the rectangle covers only the visible side.
        if (sp.z <= 0) return;
        any = true;
        if (sp.x < min.x) min.x = sp.x;
        if (sp.y < min.y) min.y = sp.y;
        if (sp.x > max.x) max.x = sp.x;
        if (sp.y > max.y) max.y = sp.y;
    }
}
