/*
 * Bundles the sprites, UI images, texts and colours that a control point's display uses, all
 * assigned in the inspector. Each entry is a read-only property whose backing field is serialized,
 * so the values can be set in the editor while code can only read them. The control point states
 * reach these through cp.References: LockedState writes the countdown into Txt_timer, and
 * OvertimeState fills both overtime images with the same ratio.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace AIGame.Core
{
    /// <summary>
    /// Serializable so the bundle appears as a nested group inside the owning component's
    /// inspector.
    /// </summary>
    [System.Serializable]
    public class CP_References
    {
        /// <summary>
        /// The four icons are sprite assets that are swapped into Img_status rather than separate
        /// objects.
        /// </summary>
        [Header("Icons"), Tooltip("A reference to the fox icon asset")]
        [field: SerializeField]
        public Sprite Icon_fox { get; private set; }

        [Tooltip("A reference to the rabbit icon asset")]
        [field: SerializeField]
        public Sprite Icon_rabbit { get; private set; }

        [Tooltip("A reference to the tree icon asset")]
        [field: SerializeField]
        public Sprite Icon_tree { get; private set; }

        [Tooltip("A reference to the lock icon asset")]
        [field: SerializeField]
        public Sprite Icon_lock { get; private set; }

        [Header("Status icon")]
        [field: SerializeField]
        public Image Img_status { get; private set; }

        [Header("Progress bars")]
        [field: SerializeField]
        public GameObject Flip_progress_background { get; private set; }

        /// <summary>
        /// Red and blue each have their own flip and capture bars, so each team's progress is shown
        /// in its own image.
        /// </summary>
        [field: SerializeField]
        public Image Img_red_flip_progress { get; private set; }

        [field: SerializeField]
        public Image Img_blue_flip_progress { get; private set; }

        [field: SerializeField]
        public Image Img_red_progress { get; private set; }

        [field: SerializeField]
        public Image Img_blue_progress { get; private set; }

        [field: SerializeField]
        public Image Img_red_progress_background { get; private set; }

        [field: SerializeField]
        public Image Img_blue_progress_background { get; private set; }

        [field: SerializeField]
        public GameObject Obj_Overtime{ get; private set; }

        /// <summary>
        /// The two overtime images always receive the same fill amount, from 1 at the start of
        /// overtime down to 0.
        /// </summary>
        [field: SerializeField]
        public Image Img_overtime_progress_01 { get; private set; }

        [field: SerializeField]
        public Image Img_overtime_progress_02 { get; private set; }

        [Header("Text references")]
        [field: SerializeField]
        public TextMeshProUGUI Txt_timer { get; private set; }

        [field: SerializeField]
        public TextMeshProUGUI Txt_msg { get; private set; }

        [field: SerializeField]
        public TextMeshProUGUI Txt_progress_red { get; private set; }

        [field: SerializeField]
        public TextMeshProUGUI Txt_progress_blue { get; private set; }

        /// <summary>
        /// Team colours are looked up here instead of being fixed in code, so they can be tuned per
        /// scene.
        /// </summary>
        [Header("Colors")]
        [field: SerializeField]
        public Color Color_red { get; private set; }

        [field: SerializeField]
        public Color Color_blue { get; private set; }

        [field: SerializeField]
        public Color Color_neutral { get; private set; }
    }
}
