// Stand-in for the engine's UI and text components (UnityEngine, UnityEngine.UI, TMPro) and the game's HUD
// (RoR2.UI, RoR2), written from the plugin's calls; not the real engine or game. Data holders, nothing is drawn.
using UnityEngine;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center
    }

    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
    }
}

namespace RoR2
{
    /// <summary>The camera rig following the viewed body; the host points sceneCam at its camera.</summary>
    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
    }
}

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour
    {
    }

    public class CrosshairController : MonoBehaviour
    {
        public SpritePosition[] spriteSpreadPositions;

        public struct SpritePosition
        {
            public RectTransform target;
        }
    }

    /// <summary>
    /// The game HUD. Its Awake runs the On.RoR2.UI.HUD.Awake hook chain around the original, which
    /// builds the main container and the four skill icons (primary, secondary, utility, special).
    /// </summary>
    public class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        public CameraRigController cameraRigController;
        public SkillIcon[] skillIcons;

        /// <summary>The body the HUD shows (host-facing setter).</summary>
        public GameObject targetBodyObject { get; set; }

        private void Awake()
        {
            On.RoR2.UI.HUD.InvokeAwake(AwakeOriginal, this);
        }

        private static void AwakeOriginal(HUD self)
        {
            if (!self.GetComponentInParent<Canvas>())
                self.gameObject.AddComponent<Canvas>();
            if (!self.mainContainer)
            {
                self.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
                self.mainContainer.transform.SetParent(self.transform, false);
            }
            if (self.skillIcons == null || self.skillIcons.Length != 4)
            {
                self.skillIcons = new SkillIcon[4];
                for (int i = 0; i < 4; i++)
                {
                    var icon = new GameObject("SkillIcon" + i, typeof(RectTransform));
                    icon.transform.SetParent(self.mainContainer.transform, false);
                    // A row at the bottom right of a 1920x1080 screen, 80 px apart.
                    icon.transform.localPosition = new Vector3(1560f + 80f * i, 60f, 0f);
                    self.skillIcons[i] = icon.AddComponent<SkillIcon>();
                }
            }
        }
    }
}
