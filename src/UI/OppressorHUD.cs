/*
 * Builds and drives an Oppressor-only overlay on each game HUD: a lift fuel bar with direction
 * chevrons, a missile lock reticle, an orbital beacon reticle with a countdown, and a C4 count
 * badge. A hook on HUD.Awake adds one component per HUD and calls BuildUI, which creates every
 * element under one full-screen root and leaves the root and its optional parts hidden. LateUpdate
 * then runs each frame: it finds the HUD's target body, shows the root only while that body is a
 * living Oppressor, and reads the flight controller, lock tracker, active beacon list and sticky
 * bomb controller to set sizes, positions, colors and text. The chevron rate and hold timer and
 * the spinner angle carry over between frames, while the procedural sprites sit in static caches
 * shared by all instances.
 */
using OppressorMk2.Components;
using OppressorMk2.Content;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OppressorMk2.UI
{
    /// <summary>
    /// Oppressor HUD: lift fuel gauge, missile lock reticle, orbital tracker reticle and active C4 badge.
    /// Built at runtime (no asset dependency) and attached to every RoR2 HUD instance.
    /// </summary>
    public sealed class OppressorHud : MonoBehaviour
    {
        /// <summary>
        /// Subscribes the Awake hook; it must be called before any HUD wakes, or that HUD gets no
        /// overlay.
        /// </summary>
        public static void InitHook()
        {
            On.RoR2.UI.HUD.Awake += HUD_Awake;
        }

        private static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, RoR2.UI.HUD self)
        {
            // Runs the HUD's own Awake first so BuildUI reads its fields after the HUD has set
            // itself up; the GetComponent check then keeps each HUD to a single OppressorHud.
            orig(self);
            if (!self || self.GetComponent<OppressorHud>()) return;
            self.gameObject.AddComponent<OppressorHud>().BuildUI(self);
        }

        /// <summary>
        /// HUD whose target body feeds every read in LateUpdate; if it is destroyed, LateUpdate
        /// stops early.
        /// </summary>
        private RoR2.UI.HUD _hud;
        /// <summary>
        /// Full-screen parent of every element; LateUpdate shows or hides the whole overlay through
        /// this one object.
        /// </summary>
        private GameObject _root;

        private Image _fuelGlow;
        private Image _fuelBg;
        private Image _fuelTrack;
        private Image _fuelFill;
        /// <summary>
        /// Only anchorMax.x of this rect is changed after setup, so the fill width equals the fuel
        /// fraction times the inner track width.
        /// </summary>
        private RectTransform _fuelFillRt;
        private Image _stallTick;
        /// <summary>
        /// Chevron and shadow arrays are parallel: shadow i belongs to chevron i, and
        /// UpdateChevronGroup reads them by the same index.
        /// </summary>
        private Image[] _drainChevrons;
        private Shadow[] _drainChevronShadows;
        private Image[] _regenChevrons;
        private Shadow[] _regenChevronShadows;

        // Last-known net change rate (units/sec) carried through the controller's transient
        // zero windows (saturation/plateau boundaries) so the chevron tier stays stable instead
        // of popping on/off; release timer returns chevrons to none after genuine stillness.
        private float _lastActiveRate;
        /// <summary>
        /// Seconds of unscaled time left before a near-zero rate is treated as real stillness; set
        /// to 0.06 each time a real rate is seen.
        /// </summary>
        private float _zeroRateHoldTimer;

        // Inner track width in anchored pixels (270 bar - 3px inset each side).
        private const float FuelInnerWidth = 264f;
        /// <summary>
        /// Used both to place chevrons in BuildUI and to find their track fraction in
        /// UpdateChevronGroup, so the two must stay in step. Example: the third drain chevron sits
        /// 10 + 2*9 = 28px in, which is 28/264, about 0.106 of the track.
        /// </summary>
        private const float ChevronStartInset = 10f;
        private const float ChevronSpacing = 9f;

        /// <summary>
        /// Gold tones are used in the normal and full states, and the red tones are blended by a
        /// sine pulse while fuel is low or stalled.
        /// </summary>
        private static readonly Color FuelFrameColor = new Color(0.04f, 0.04f, 0.05f, 0.8f);
        private static readonly Color FuelGoldFill = new Color(0.95f, 0.78f, 0.16f, 0.96f);
        private static readonly Color FuelGoldBright = new Color(1f, 0.91f, 0.44f, 1f);
        private static readonly Color FuelGoldTrack = new Color(0.46f, 0.36f, 0.07f, 0.62f);
        private static readonly Color FuelGoldGlow = new Color(1f, 0.84f, 0.24f, 1f);
        private static readonly Color FuelLowRed = new Color(1f, 0.22f, 0.18f, 0.98f);
        private static readonly Color FuelLowRedDim = new Color(0.62f, 0.1f, 0.08f, 0.72f);
        private static readonly Color FuelLowTrackDim = new Color(0.28f, 0.05f, 0.04f, 0.65f);
        private static readonly Color FuelLowTrackHi = new Color(0.56f, 0.1f, 0.08f, 0.84f);

        // Dark tones for chevrons over the fill, light tones for chevrons over the empty track.
        private static readonly Color ChevronDarkGold = new Color(0.08f, 0.06f, 0.02f, 1f);
        private static readonly Color ChevronLightGold = new Color(1f, 0.93f, 0.52f, 1f);
        private static readonly Color ChevronDarkRed = new Color(0.14f, 0.02f, 0.02f, 1f);
        private static readonly Color ChevronLightRed = new Color(1f, 0.8f, 0.74f, 1f);

        /// <summary>
        /// Static caches shared by every HUD instance; each sprite is rebuilt only when its cached
        /// object is missing or destroyed.
        /// </summary>
        private static Sprite _softGlowSprite;
        private static Sprite _chevronLeftSprite;
        private static Sprite _chevronRightSprite;

        /// <summary>
        /// Lock reticle root; it is moved, resized and shown each frame only while a target is on
        /// screen.
        /// </summary>
        private RectTransform _lockReticleRoot;
        private Image[] _lockEdges;
        private RectTransform _orbitalHudRoot;
        private RectTransform _orbitalSpinnerRt;
        /// <summary>
        /// Spinner angle in degrees, kept between frames so the rotation stays smooth; held in the
        /// range 0 to 360.
        /// </summary>
        private float _orbitalSpinDeg;
        private Image[] _orbitalEdges;
        private TextMeshProUGUI _orbitalTimerLabel;
        private GameObject _c4BadgeRoot;
        private TextMeshProUGUI _c4BadgeText;

        /// <summary>
        /// Creates the full element tree once per HUD; every field LateUpdate touches is assigned
        /// here, so LateUpdate assumes this has run.
        /// </summary>
        private void BuildUI(RoR2.UI.HUD hud)
        {
            _hud = hud;
            // Falls back to the HUD's own transform when it has no main container.
            Transform parent = hud.mainContainer ? hud.mainContainer.transform : hud.transform;

            _root = new GameObject("OppressorMk2HUDRoot", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            RectTransform rootRt = _root.GetComponent<RectTransform>();
            // Stretching to the parent with zero offsets makes the root cover the whole container,
            // so centre anchors below mean screen centre.
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;

            // ---------------------------------------------------------------- fuel gauge
            GameObject fuelRoot = new GameObject("LiftFuelGauge", typeof(RectTransform));
            fuelRoot.transform.SetParent(_root.transform, false);
            RectTransform fuelRt = fuelRoot.GetComponent<RectTransform>();
            // Anchored at horizontal centre and 15% of the height, then raised 72px; the bar is
            // 270 by 20.
            fuelRt.anchorMin = new Vector2(0.5f, 0.15f);
            fuelRt.anchorMax = new Vector2(0.5f, 0.15f);
            fuelRt.pivot = new Vector2(0.5f, 0.5f);
            fuelRt.anchoredPosition = new Vector2(0f, 72f);
            fuelRt.sizeDelta = new Vector2(270f, 20f);

            // Soft glow extending 14px/11px past the bar — only shown when fuel is in a colored state.
            GameObject glowGo = new GameObject("FuelGlow", typeof(RectTransform), typeof(Image));
            glowGo.transform.SetParent(fuelRoot.transform, false);
            RectTransform glowRt = glowGo.GetComponent<RectTransform>();
            glowRt.anchorMin = Vector2.zero;
            glowRt.anchorMax = Vector2.one;
            // The glow rect runs 14px past the bar on each side and 11px above and below, so the
            // faded borders of the sliced sprite fall outside the frame.
            glowRt.offsetMin = new Vector2(-14f, -11f);
            glowRt.offsetMax = new Vector2(14f, 11f);
            _fuelGlow = glowGo.GetComponent<Image>();
            _fuelGlow.sprite = GetSoftGlowSprite();
            _fuelGlow.type = Image.Type.Sliced;
            // Starts fully transparent; only the low and full states in LateUpdate give it a
            // visible alpha.
            _fuelGlow.color = new Color(FuelGoldGlow.r, FuelGoldGlow.g, FuelGoldGlow.b, 0f);
            _fuelGlow.raycastTarget = false;

            // Frame + track are both flat rectangles; the fill image's anchorMax.x tracks the
            // fuel fraction (shrinking toward the left as the lift fuel falls), with a thin tick
            // at the 20% stall point.
            GameObject bgGo = new GameObject("FuelBG", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(fuelRoot.transform, false);
            RectTransform bgRt = bgGo.GetComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            _fuelBg = bgGo.GetComponent<Image>();
            _fuelBg.color = FuelFrameColor;
            _fuelBg.raycastTarget = false;

            GameObject trackGo = new GameObject("FuelTrack", typeof(RectTransform), typeof(Image));
            // The track is inset 3px inside the frame, so it measures 264 by 14, which matches
            // FuelInnerWidth.
            trackGo.transform.SetParent(bgGo.transform, false);
            RectTransform trackRt = trackGo.GetComponent<RectTransform>();
            trackRt.anchorMin = Vector2.zero;
            trackRt.anchorMax = Vector2.one;
            trackRt.offsetMin = new Vector2(3f, 3f);
            trackRt.offsetMax = new Vector2(-3f, -3f);
            _fuelTrack = trackGo.GetComponent<Image>();
            _fuelTrack.color = FuelGoldTrack;
            _fuelTrack.raycastTarget = false;

            GameObject fillGo = new GameObject("FuelFill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(trackGo.transform, false);
            // The fill starts full width; because its anchorMin.x stays 0, lowering anchorMax.x in
            // LateUpdate shrinks it from the right toward the left edge.
            _fuelFillRt = fillGo.GetComponent<RectTransform>();
            _fuelFillRt.anchorMin = Vector2.zero;
            _fuelFillRt.anchorMax = Vector2.one;
            _fuelFillRt.offsetMin = Vector2.zero;
            _fuelFillRt.offsetMax = Vector2.zero;
            _fuelFill = fillGo.GetComponent<Image>();
            _fuelFill.color = FuelGoldFill;
            _fuelFill.raycastTarget = false;

            // 20% stall threshold tick, inset inside the track so it never peeks past the frame.
            GameObject tickGo = new GameObject("StallTick20", typeof(RectTransform), typeof(Image));
            tickGo.transform.SetParent(trackGo.transform, false);
            RectTransform tickRt = tickGo.GetComponent<RectTransform>();
            // Sits at the same fraction that LateUpdate uses as the low-fuel threshold. Equal
            // x anchors plus a 2.5 width make a 2.5px line the full track height.
            tickRt.anchorMin = new Vector2(OppressorFlightController.StallUnlockFraction, 0f);
            tickRt.anchorMax = new Vector2(OppressorFlightController.StallUnlockFraction, 1f);
            tickRt.sizeDelta = new Vector2(2.5f, 0f);
            _stallTick = tickGo.GetComponent<Image>();
            _stallTick.color = new Color(0.05f, 0.04f, 0.02f, 0.65f);
            _stallTick.raycastTarget = false;

            // Thruster chevrons: up to 3 left-pointing drain chevrons anchored to the track's
            // left edge and up to 2 right-pointing regen chevrons anchored to its right edge,
            // spaced 9px apart starting 10px in.
            _drainChevrons = new Image[3];
            _drainChevronShadows = new Shadow[3];
            // Drain chevrons are centred 10, 19 and 28px from the track's left edge.
            for (int i = 0; i < _drainChevrons.Length; i++)
            {
                _drainChevrons[i] = CreateChevron(
                    $"DrainChevron_{i}",
                    trackGo.transform,
                    pointRight: false,
                    xOffset: ChevronStartInset + (i * ChevronSpacing),
                    shadow: out _drainChevronShadows[i]);
            }

            _regenChevrons = new Image[2];
            _regenChevronShadows = new Shadow[2];
            for (int i = 0; i < _regenChevrons.Length; i++)
            {
                // Negative offsets from a right-edge anchor place regen chevrons 10 and 19px in
                // from the right edge.
                _regenChevrons[i] = CreateChevron(
                    $"RegenChevron_{i}",
                    trackGo.transform,
                    pointRight: true,
                    xOffset: -(ChevronStartInset + (i * ChevronSpacing)),
                    shadow: out _regenChevronShadows[i]);
            }

            // ------------------------------------------------------- missile lock reticle
            GameObject lockRoot = new GameObject("MissileLockReticle", typeof(RectTransform));
            lockRoot.transform.SetParent(_root.transform, false);
            _lockReticleRoot = lockRoot.GetComponent<RectTransform>();
            _lockReticleRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _lockReticleRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _lockReticleRoot.sizeDelta = new Vector2(72f, 72f);

            GameObject diamond = new GameObject("DiamondFrame", typeof(RectTransform));
            diamond.transform.SetParent(lockRoot.transform, false);
            RectTransform diamondRt = diamond.GetComponent<RectTransform>();
            diamondRt.anchorMin = Vector2.zero;
            diamondRt.anchorMax = Vector2.one;
            diamondRt.offsetMin = Vector2.zero;
            diamondRt.offsetMax = Vector2.zero;
            // Turning the square frame by 45 degrees makes its four edge strips draw a diamond.
            diamondRt.localRotation = Quaternion.Euler(0f, 0f, 45f);

            _lockEdges = new Image[4];
            // Each edge is a 3px strip along one side of the square, built from anchors along that
            // side plus an inward offset.
            _lockEdges[0] = CreateEdge("Top", diamondRt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -3f), Vector2.zero);
            _lockEdges[1] = CreateEdge("Bot", diamondRt, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 3f));
            _lockEdges[2] = CreateEdge("Left", diamondRt, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(3f, 0f));
            _lockEdges[3] = CreateEdge("Right", diamondRt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-3f, 0f), Vector2.zero);

            // Hidden until LateUpdate finds a target in front of the camera.
            lockRoot.SetActive(false);

            // ------------------------------------------------ orbital tracker lock reticle (matching style)
            GameObject orbRoot = new GameObject("OrbitalHudReticle", typeof(RectTransform));
            orbRoot.transform.SetParent(_root.transform, false);
            _orbitalHudRoot = orbRoot.GetComponent<RectTransform>();
            _orbitalHudRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _orbitalHudRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _orbitalHudRoot.sizeDelta = new Vector2(68f, 68f);

            // The edges go on this separate child so the spin turns them while the timer label, a
            // sibling under orbRoot, stays upright.
            GameObject spinner = new GameObject("OrbitalSpinner", typeof(RectTransform));
            spinner.transform.SetParent(orbRoot.transform, false);
            _orbitalSpinnerRt = spinner.GetComponent<RectTransform>();
            _orbitalSpinnerRt.anchorMin = Vector2.zero;
            _orbitalSpinnerRt.anchorMax = Vector2.one;
            _orbitalSpinnerRt.offsetMin = Vector2.zero;
            _orbitalSpinnerRt.offsetMax = Vector2.zero;

            _orbitalEdges = new Image[4];
            _orbitalEdges[0] = CreateEdge("OrbTop", _orbitalSpinnerRt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -3f), Vector2.zero);
            _orbitalEdges[1] = CreateEdge("OrbBot", _orbitalSpinnerRt, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 3f));
            _orbitalEdges[2] = CreateEdge("OrbLeft", _orbitalSpinnerRt, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(3f, 0f));
            _orbitalEdges[3] = CreateEdge("OrbRight", _orbitalSpinnerRt, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-3f, 0f), Vector2.zero);

            // Anchors are fractions of the reticle box, so the label sits just above it, spans
            // wider than it, and follows its size as it shrinks.
            _orbitalTimerLabel = CreateLabel("OrbitalTimerLabel", orbRoot.transform, new Vector2(-0.6f, 1.08f), new Vector2(1.6f, 1.52f),
                13f, TextAlignmentOptions.Center);

            orbRoot.SetActive(false);

            // ------------------------------------------------------- active C4 stack badge
            _c4BadgeRoot = new GameObject("ActiveC4Badge", typeof(RectTransform), typeof(Image));
            _c4BadgeRoot.transform.SetParent(_root.transform, false);
            RectTransform badgeRt = _c4BadgeRoot.GetComponent<RectTransform>();
            // Anchored to the bottom-right corner as a fallback spot; LateUpdate moves it over the
            // fourth skill icon when that icon exists.
            badgeRt.anchorMin = new Vector2(1f, 0f);
            badgeRt.anchorMax = new Vector2(1f, 0f);
            badgeRt.pivot = new Vector2(1f, 0f);
            badgeRt.anchoredPosition = new Vector2(-95f, 134f);
            badgeRt.sizeDelta = new Vector2(68f, 22f);

            Image badgeBg = _c4BadgeRoot.GetComponent<Image>();
            badgeBg.color = new Color(0.1f, 0.05f, 0.06f, 0.85f);

            _c4BadgeText = CreateLabel("C4Text", _c4BadgeRoot.transform, Vector2.zero, Vector2.one, 12f, TextAlignmentOptions.Center);
            _c4BadgeRoot.SetActive(false);

            // The whole overlay starts hidden until LateUpdate sees a living Oppressor.
            _root.SetActive(false);
        }

        /// <summary>
        /// Builds one reticle edge in a fixed amber color; callers recolor it each frame.
        /// </summary>
        private static Image CreateEdge(string name, RectTransform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
            Image img = go.GetComponent<Image>();
            img.color = new Color(1f, 0.72f, 0.15f, 0.95f);
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// A centre pivot makes xOffset the distance from the chosen edge anchor to the chevron's
        /// centre. Each chevron starts hidden, dark gold and without its shadow, and
        /// UpdateChevronGroup turns on the ones it needs.
        /// </summary>
        private static Image CreateChevron(string name, Transform parent, bool pointRight, float xOffset, out Shadow shadow)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Shadow));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            float anchorX = pointRight ? 1f : 0f;
            rt.anchorMin = new Vector2(anchorX, 0.5f);
            rt.anchorMax = new Vector2(anchorX, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(xOffset, 0f);
            rt.sizeDelta = new Vector2(12f, 12f);

            Image img = go.GetComponent<Image>();
            img.sprite = GetChevronSprite(pointRight);
            img.color = ChevronDarkGold;
            img.raycastTarget = false;

            shadow = go.GetComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.65f);
            shadow.effectDistance = new Vector2(1f, -1f);
            shadow.enabled = false; // only enabled while the chevron sits over the empty track

            go.SetActive(false);
            return img;
        }

        /// <summary>
        /// Builds a white 32x32 rounded-rectangle alpha mask, so Image.color alone sets the glow's
        /// hue and strength. Example: pixel x=3 on a middle row has dx=3.5 and lies 6.5px outside
        /// the solid band, so falloff is 0.35 and alpha is 0.35*0.35*2.3*0.35, about 0.099.
        /// </summary>
        private static Sprite GetSoftGlowSprite()
        {
            if (_softGlowSprite) return _softGlowSprite;

            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "OppressorFuelSoftGlow";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = y + 0.5f;
                // Pixels within 10..22 are solid, and alpha falls to zero over the 10px outside
                // that.
                float outsideY = Mathf.Max(0f, Mathf.Max(10f - dy, dy - (size - 10f)));
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f;
                    float outsideX = Mathf.Max(0f, Mathf.Max(10f - dx, dx - (size - 10f)));
                    float distanceFromSolid = Mathf.Sqrt((outsideX * outsideX) + (outsideY * outsideY));
                    float falloff = Mathf.Clamp01(1f - (distanceFromSolid / 10f));
                    // Smoothstep scaled by the falloff again gives a dim outer edge and a brighter core.
                    float alpha = falloff * falloff * (3f - 2f * falloff) * falloff;
                    pixels[(y * size) + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            // No mipmaps are built, and the CPU copy of the pixels is released, so the texture
            // can't be read back afterwards.
            tex.Apply(false, true);
            // The 10px borders match the fade band, so sliced drawing stretches only the solid
            // core and keeps the fades at the sprite's own width.
            _softGlowSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect,
                new Vector4(10f, 10f, 10f, 10f));
            return _softGlowSprite;
        }

        // Distance from point p to the segment ab.
        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the line through a and b, clamps the projection to the segment, and
            // measures to that nearest point; a segment of near-zero length falls back to the
            // distance to a.
            Vector2 ab = b - a;
            float abLen2 = Vector2.Dot(ab, ab);
            if (abLen2 <= 0.00001f) return Vector2.Distance(p, a);
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / abLen2);
            return Vector2.Distance(p, a + (ab * t));
        }

        // Procedural 24x24 chevron: two thick strokes meeting at the tip, with an antialiased edge.
        private static Sprite GetChevronSprite(bool pointRight)
        {
            // Each direction has its own cached sprite, built at most once while that cache holds
            // it.
            if (pointRight && _chevronRightSprite) return _chevronRightSprite;
            if (!pointRight && _chevronLeftSprite) return _chevronLeftSprite;

            const int size = 24;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = pointRight ? "OppressorChevronRight" : "OppressorChevronLeft";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // Points in a -1..1 square: two arms reach back to x=-0.34 and meet at a tip at
            // x=0.38, drawing a right-pointing V.
            Vector2 armUp = new Vector2(-0.34f, 0.62f);
            Vector2 tip = new Vector2(0.38f, 0f);
            Vector2 armDown = new Vector2(-0.34f, -0.62f);

            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                // Maps each pixel centre into -1..1; at 24px one unit is 12 pixels, so row 0 sits
                // at -0.958.
                float fy = ((y + 0.5f) / size) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float fx = ((x + 0.5f) / size) * 2f - 1f;
                    // Mirroring x makes the same segments draw a left-pointing chevron.
                    if (!pointRight) fx = -fx;
                    Vector2 p = new Vector2(fx, fy);
                    float d = Mathf.Min(DistToSegment(p, armUp, tip), DistToSegment(p, armDown, tip));
                    // Distances below 0.11 are opaque and above 0.21 clear, with a smoothstep in
                    // between: a stroke core about 2.6px wide with a fade of about 1.2px on each
                    // side.
                    float a = Mathf.Clamp01((d - 0.11f) / 0.10f);
                    float alpha = 1f - (a * a * (3f - 2f * a));
                    pixels[(y * size) + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply(false, true);
            // Has no slicing border, so the whole chevron scales evenly to the 12x12 rect.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            if (pointRight) _chevronRightSprite = sprite;
            else _chevronLeftSprite = sprite;
            return sprite;
        }

        /// <summary>
        /// Fills the given anchor box with bold white text; word wrap is off so long strings stay
        /// on one line.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(string name, Transform parent, Vector2 aMin, Vector2 aMax, float fontSize, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            text.alignment = align;
            text.color = Color.white;
            text.enableWordWrapping = false;
            text.fontStyle = FontStyles.Bold;
            return text;
        }

        private void LateUpdate()
        {
            // Unity's null check covers destroyed objects, so a torn-down HUD or root stops the
            // update here.
            if (!_root || !_hud) return;

            CharacterBody body = _hud.targetBodyObject ? _hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            // A body with no health component counts as alive; only the Oppressor body index shows
            // the overlay.
            bool oppressorAlive = body != null
                && body.bodyIndex == OppressorSurvivor.OppressorBodyIndex
                && (!body.healthComponent || body.healthComponent.alive);

            if (!oppressorAlive)
            {
                if (_root.activeSelf) _root.SetActive(false);
                return;
            }
            if (!_root.activeSelf) _root.SetActive(true);

            // ------------------------------------------------------- lift fuel gauge
            OppressorFlightController flight = body.GetComponent<OppressorFlightController>();
            if (flight)
            {
                // Clamping keeps the fill anchor within the track even if the controller reports a
                // fraction outside 0..1.
                float frac = Mathf.Clamp01(flight.FuelFraction);
                if (_fuelFillRt) _fuelFillRt.anchorMax = new Vector2(frac, 1f);

                // Unscaled time keeps pulses and waves moving when the time scale changes.
                float now = Time.unscaledTime;
                // A stall forces the red state even when the fraction is already back above the
                // threshold.
                bool lowFuelState = flight.IsFuelStalled || frac < OppressorFlightController.StallUnlockFraction;
                // Full counts from 0.995 so a tank that is almost full still shows the full-state
                // pulse.
                bool fullFuelState = !lowFuelState && frac >= 0.995f;

                if (lowFuelState)
                {
                    // Pulsing crimson, faster while stalled.
                    float pulseSpeed = flight.IsFuelStalled ? 10.5f : 7.5f;
                    // Maps the sine onto 0..1; at 10.5 rad/s that is about 1.7 pulses per second
                    // while stalled, and at 7.5 rad/s about 1.2.
                    float pulse = 0.5f + (0.5f * Mathf.Sin(now * pulseSpeed));
                    _fuelFill.color = Color.Lerp(FuelLowRedDim, FuelLowRed, pulse);
                    if (_fuelTrack) _fuelTrack.color = Color.Lerp(FuelLowTrackDim, FuelLowTrackHi, pulse);

                    if (_fuelGlow) _fuelGlow.color = new Color(FuelLowRed.r, FuelLowRed.g, FuelLowRed.b, Mathf.Lerp(0.06f, 0.45f, pulse));
                    if (_stallTick) _stallTick.color = new Color(1f, 0.35f, 0.3f, Mathf.Lerp(0.45f, 0.95f, pulse));
                }
                else if (fullFuelState)
                {
                    // Full tank: a gentle bright pulse and glow.
                    float readyPulse = 0.5f + (0.5f * Mathf.Sin(now * 3f));
                    // Scaling by 0.55 caps the blend at 55% of the way toward the bright gold.
                    _fuelFill.color = Color.Lerp(FuelGoldFill, FuelGoldBright, readyPulse * 0.55f);
                    if (_fuelTrack) _fuelTrack.color = FuelGoldTrack;
                    if (_fuelGlow) _fuelGlow.color = new Color(FuelGoldGlow.r, FuelGoldGlow.g, FuelGoldGlow.b, Mathf.Lerp(0.14f, 0.4f, readyPulse));
                    if (_stallTick) _stallTick.color = new Color(0.05f, 0.04f, 0.02f, 0.55f);
                }
                else
                {
                    _fuelFill.color = FuelGoldFill;
                    if (_fuelTrack) _fuelTrack.color = FuelGoldTrack;
                    // Zero alpha hides the glow in the normal state.
                    if (_fuelGlow) _fuelGlow.color = new Color(FuelGoldGlow.r, FuelGoldGlow.g, FuelGoldGlow.b, 0f);
                    if (_stallTick) _stallTick.color = new Color(0.05f, 0.04f, 0.02f, 0.65f);
                }

                // ----------------------------------- thruster motion chevrons: a wave of 1-3
                // arrows pointing the direction fuel is moving, with tiers by rate
                float rate = flight.FuelChangeRate;
                // Rates above 0.5/s count as movement and refresh the short hold window.
                if (Mathf.Abs(rate) > 0.5f)
                {
                    _lastActiveRate = rate;
                    _zeroRateHoldTimer = 0.06f;
                }
                else if (fullFuelState || frac <= 0.001f || _zeroRateHoldTimer <= 0f)
                {
                    // Full and empty tanks, and an expired hold, show no chevrons.
                    _lastActiveRate = 0f;
                    _zeroRateHoldTimer = 0f;
                }
                else
                {
                    // Counts the hold down; once it reaches zero, the next still frame takes the
                    // branch above and clears the rate. At 60 fps a 0.06s hold lasts about four
                    // frames.
                    _zeroRateHoldTimer -= Time.unscaledDeltaTime;
                }

                int drainActive = 0;
                int regenActive = 0;
                // Chevrons use the held rate, not this frame's rate. Example: a held rate of -20/s
                // gives 2 drain chevrons; a regen rate of 120/s with FuelMult 2 gives 60, so 2
                // regen chevrons.
                float displayRate = _lastActiveRate;
                if (displayRate < -0.5f)
                {
                    float drainMag = -displayRate;
                    // 3 segments at 25.5/s or more; 2 at 17/s or more; 1 for any slower drain.
                    drainActive = drainMag >= 25.5f ? 3
                        : (drainMag >= 17f ? 2 : 1);
                }
                else if (displayRate > 0.5f)
                {
                    // 2 segments once the regen rate, divided by the fuel multiplier, reaches 55/s.
                    regenActive = displayRate / Mathf.Max(1f, flight.FuelMult) >= 55f ? 2 : 1;
                }

                // Low-fuel red owns the whole arrow palette so the burgundy stall range and the
                // brighter red fill each get their own companion tone instead of a gold arrow
                // poking through either color.
                Color darkOnLightFill = lowFuelState ? ChevronDarkRed : ChevronDarkGold;
                Color lightOnDarkTrack = lowFuelState ? ChevronLightRed : ChevronLightGold;

                // Wave speed rises with the tier, so faster flow makes the chevrons flicker
                // faster.
                UpdateChevronGroup(_drainChevrons, _drainChevronShadows, drainActive,
                    waveSpeed: drainActive == 3 ? 12f : (drainActive == 2 ? 8.5f : 5.5f),
                    now: now, fuelFrac: frac, isRightSide: false,
                    darkOnLightFill: darkOnLightFill, lightOnDarkTrack: lightOnDarkTrack);
                UpdateChevronGroup(_regenChevrons, _regenChevronShadows, regenActive,
                    waveSpeed: regenActive == 2 ? 9f : 5.5f,
                    now: now, fuelFrac: frac, isRightSide: true,
                    darkOnLightFill: darkOnLightFill, lightOnDarkTrack: lightOnDarkTrack);
            }

            // ------------------------------------------------------- missile lock reticle
            OppressorLockOnTracker tracker = body.GetComponent<OppressorLockOnTracker>();
            // Uses the HUD's scene camera when there is one, otherwise the main camera.
            Camera cam = _hud.cameraRigController ? _hud.cameraRigController.sceneCam : Camera.main;
            if (tracker && tracker.CurrentTarget && cam)
            {
                Vector3 screenPos = cam.WorldToScreenPoint(tracker.CurrentTarget.transform.position);
                // z is depth in front of the camera; targets behind it or within 0.5 units of it
                // hide the reticle, because their projected point would be misleading.
                if (screenPos.z > 0.5f)
                {
                    _lockReticleRoot.gameObject.SetActive(true);

                    // Turns screen pixels into an offset from screen centre, then divides by the
                    // canvas scale factor. Example: a 1920x1080 screen, target at (1200, 700) and
                    // scale 2 give (240, 160) and then (120, 80).
                    Vector2 canvasPos = new Vector2(
                        screenPos.x - (Screen.width * 0.5f),
                        screenPos.y - (Screen.height * 0.5f));
                    Canvas canvas = _root.GetComponentInParent<Canvas>();
                    if (canvas && canvas.scaleFactor > 0.01f) canvasPos /= canvas.scaleFactor;
                    _lockReticleRoot.anchoredPosition = canvasPos;

                    // The reticle closes from 82px at zero progress to 44px at full lock.
                    float size = Mathf.Lerp(82f, 44f, tracker.LockProgress);
                    _lockReticleRoot.sizeDelta = new Vector2(size, size);

                    Color reticleColor = tracker.IsLocked
                        ? new Color(1f, 0.16f, 0.14f, 1f)
                        : new Color(1f, 0.72f, 0.14f, 0.92f);
                    foreach (Image edge in _lockEdges)
                    {
                        if (edge) edge.color = reticleColor;
                    }
                }
                else
                {
                    _lockReticleRoot.gameObject.SetActive(false);
                }
            }
            else
            {
                _lockReticleRoot.gameObject.SetActive(false);
            }

            // ------------------------------------------------------- orbital tracker reticle
            OrbitalTrackerBeacon beacon = null;
            // Scans from the end and keeps the first beacon owned by this body, which is the one
            // latest in the list.
            for (int i = OrbitalTrackerBeacon.ActiveBeacons.Count - 1; i >= 0; i--)
            {
                OrbitalTrackerBeacon candidate = OrbitalTrackerBeacon.ActiveBeacons[i];
                if (candidate && candidate.Owner == body.gameObject)
                {
                    beacon = candidate;
                    break;
                }
            }

            if (beacon && cam && _orbitalHudRoot)
            {
                Vector3 screenPos = cam.WorldToScreenPoint(beacon.transform.position);
                if (screenPos.z > 0.5f)
                {
                    _orbitalHudRoot.gameObject.SetActive(true);

                    Vector2 canvasPos = new Vector2(
                        screenPos.x - (Screen.width * 0.5f),
                        screenPos.y - (Screen.height * 0.5f));
                    Canvas canvas = _root.GetComponentInParent<Canvas>();
                    if (canvas && canvas.scaleFactor > 0.01f) canvasPos /= canvas.scaleFactor;
                    _orbitalHudRoot.anchoredPosition = canvasPos;

                    // Charge progress only counts while the beacon is stuck, so a free beacon
                    // keeps the largest size and slowest spin.
                    float stickProgress = beacon.IsStuck ? beacon.ChargeProgress : 0f;
                    float size = Mathf.Lerp(74f, 40f, stickProgress);
                    _orbitalHudRoot.sizeDelta = new Vector2(size, size);

                    if (_orbitalSpinnerRt)
                    {
                        float rotSpeed = Mathf.Lerp(65f, 220f, stickProgress);
                        // The angle accumulates over unscaled frame time, so a change in rotSpeed
                        // as charge rises changes only how fast it turns from here on.
                        _orbitalSpinDeg = (_orbitalSpinDeg + Time.unscaledDeltaTime * rotSpeed) % 360f;
                        _orbitalSpinnerRt.localRotation = Quaternion.Euler(0f, 0f, _orbitalSpinDeg);
                    }

                    // A stuck beacon's color fades from cyan to red as charge rises; a free one
                    // stays cyan.
                    Color reticleColor = beacon.IsStuck
                        ? Color.Lerp(new Color(0.32f, 0.94f, 1f, 0.95f), new Color(1f, 0.2f, 0.18f, 1f), stickProgress)
                        : new Color(0.32f, 0.92f, 1f, 0.95f);

                    foreach (Image edge in _orbitalEdges)
                    {
                        if (edge) edge.color = reticleColor;
                    }

                    if (_orbitalTimerLabel)
                    {
                        bool showTimer = beacon.IsStuck;
                        // Calls SetActive only when the state changes.
                        if (_orbitalTimerLabel.gameObject.activeSelf != showTimer)
                        {
                            _orbitalTimerLabel.gameObject.SetActive(showTimer);
                        }

                        if (showTimer)
                        {
                            _orbitalTimerLabel.color = reticleColor;
                            // One decimal place, so 4.37 remaining seconds shows as "4.4s".
                            _orbitalTimerLabel.text = $"{beacon.RemainingSeconds:0.0}s";
                        }
                    }
                }
                else
                {
                    _orbitalHudRoot.gameObject.SetActive(false);
                }
            }
            else if (_orbitalHudRoot)
            {
                _orbitalHudRoot.gameObject.SetActive(false);
            }

            // ------------------------------------------------------- active C4 badge
            StickyBombController stickyBombs = body.GetComponent<StickyBombController>();
            if (stickyBombs && stickyBombs.IsStickyBombEquipped)
            {
                _c4BadgeRoot.SetActive(true);
                int count = stickyBombs.ActiveBrickCount;
                int max = stickyBombs.MaxActiveBricks;
                // With active bricks only the "C4" tag is red; with none, the whole text is grey.
                _c4BadgeText.text = count > 0 ? $"<color=#FF4540>C4</color> {count}/{max}" : $"<color=#99A4B2>C4 {count}/{max}</color>";

                // Anchor above Special1 skill icon if HUD icon row is accessible
                if (_hud.skillIcons != null && _hud.skillIcons.Length > 3 && _hud.skillIcons[3])
                {
                    RectTransform specialIconRt = _hud.skillIcons[3].GetComponent<RectTransform>();
                    if (specialIconRt)
                    {
                        // Sets the world position to 44 units above the icon, which overrides the
                        // fallback anchored spot every frame.
                        _c4BadgeRoot.transform.position = specialIconRt.position + new Vector3(0f, 44f, 0f);
                    }
                }
            }
            else
            {
                _c4BadgeRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Shows the first activeCount chevrons of a group and hides the rest, then colors each
        /// visible one by whether the fill currently covers it.
        /// </summary>
        private static void UpdateChevronGroup(
            Image[] chevrons,
            Shadow[] shadows,
            int activeCount,
            float waveSpeed,
            float now,
            float fuelFrac,
            bool isRightSide,
            Color darkOnLightFill,
            Color lightOnDarkTrack)
        {
            if (chevrons == null) return;
            for (int i = 0; i < chevrons.Length; i++)
            {
                Image chevron = chevrons[i];
                if (!chevron) continue;

                bool shouldBeActive = i < activeCount;
                if (chevron.gameObject.activeSelf != shouldBeActive) chevron.gameObject.SetActive(shouldBeActive);

                if (shouldBeActive)
                {
                    float insetPixels = ChevronStartInset + (i * ChevronSpacing);
                    // Example: regen chevron 1 sits 19px in, so 19/264 is about 0.072 and its
                    // threshold is 1 - 0.072 = 0.928.
                    float chevronX = insetPixels / FuelInnerWidth;
                    // Right-side (regen) chevrons are inset from the track's right edge,
                    // so the threshold is mirrored.
                    float threshold = isRightSide ? (1f - chevronX) : chevronX;
                    // When the fill reaches the chevron's position, it gets the dark tone drawn
                    // over the fill; otherwise it gets the light tone drawn over the empty track.
                    bool overFill = fuelFrac >= threshold;

                    // Shifting the phase by 1.15 rad per index staggers the pulses so they run
                    // along the row as a wave.
                    float wavePhase = 0.5f + (0.5f * Mathf.Sin((now * waveSpeed) + (i * 1.15f)));
                    float alpha = Mathf.Lerp(0.45f, 1f, wavePhase);

                    Color baseC = overFill ? darkOnLightFill : lightOnDarkTrack;
                    chevron.color = new Color(baseC.r, baseC.g, baseC.b, alpha);

                    if (shadows != null && i < shadows.Length && shadows[i])
                    {
                        // The drop shadow is on only over the empty track.
                        shadows[i].enabled = !overFill;
                    }
                }
            }
        }
    }
}
