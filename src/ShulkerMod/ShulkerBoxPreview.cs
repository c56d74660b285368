using HarmonyLib;
using UnityEngine;

namespace ShulkerMod
{
    /// <summary>
    /// Shows the contents of a box lying in the Partybox: while the box is hovered, the lid
    /// rises and the head peeks out, then both sink back. The shell halves and the head are
    /// drawn as extra sprite layers under the box's art.
    /// </summary>
    internal sealed class ShulkerBoxPreview : MonoBehaviour
    {
        /// <summary>
        /// Full cycle: open by 0.55 s, start closing at 3.55 s, shut at 4.1 s. It then stays shut
        /// while still hovered, until the hover ends.
        /// </summary>
        private const float OpenSeconds = 4.1f;
        private const float RampSeconds = 0.55f;
        private const float LidRaise    = 0.36f;
        private const float HeadRaise   = 0.22f;

        /// <summary>
        /// Serialized so an instantiated copy of the icon keeps its references.
        /// </summary>
        [SerializeField] private PickableBlock pick;
        [SerializeField] private Transform lid;
        [SerializeField] private Transform face;
        private float elapsed;

        /// <summary>Draws the shell and the head onto a freshly made box icon and hands back the new layers.</summary>
        public static SpriteRenderer[] Create(PickableBlock icon, Transform art, SpriteRenderer style, Sprite pupils)
        {
            var p = icon.gameObject.AddComponent<ShulkerBoxPreview>();
            p.pick = icon;
            // Sorting offsets put the shell halves above the head, so the closed shell hides it.
            // The pupils sit just above the head and, parented to it, move with it.
            var head  = Layer(art, "PreviewHead",  ShulkerArt.Head,       style, 0);
            var pupil = Layer(head.transform, "PreviewPupils", pupils,   style, 1);
            var back  = Layer(art, "PreviewBase",  ShulkerArt.ShellBase, style, 2);
            var lid   = Layer(art, "PreviewLid",   ShulkerArt.ShellLid,  style, 3);
            p.face = head.transform;
            p.lid  = lid.transform;
            return new[] { head, pupil, back, lid };
        }

        private static SpriteRenderer Layer(Transform parent, string name, Sprite image, SpriteRenderer style, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = image;
            // Without a style, the default sorting layer is used and orders count from 0.
            if (style) sr.sortingLayerID = style.sortingLayerID;
            sr.sortingOrder = (style ? style.sortingOrder : 0) + order;
            return sr;
        }

        private void LateUpdate()
        {
            // Only a visible, running box in the Partybox that some cursor hovers opens up;
            // anything else rests closed.
            if (!pick || !pick.NetworkInPartybox || !pick.NetworkVisible || pick.Paused
                || pick.IHoveredCursors == null || pick.IHoveredCursors.Count == 0)
            {
                ResetPose();
                return;
            }
            // Opens over the first ramp, stays open, and shuts over the last ramp of the
            // opening time.
            elapsed = Mathf.Min(elapsed + Time.unscaledDeltaTime, OpenSeconds);
            float open = Mathf.Min(elapsed, OpenSeconds - elapsed) / RampSeconds;
            // SmoothStep clamps, so values above 1 during the open stretch stay fully open.
            float tween = Mathf.SmoothStep(0f, 1f, open);
            lid.localPosition  = Vector3.up * (LidRaise  * tween);
            face.localPosition = Vector3.up * (HeadRaise * tween);
        }

        /// <summary>
        /// Resetting here makes a re-enabled icon start closed.
        /// </summary>
        private void OnDisable()
        {
            ResetPose();
        }

        private void ResetPose()
        {
            elapsed = 0f;
            if (lid) lid.localPosition = Vector3.zero;
            if (face) face.localPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// The shulker weighs more in the item filter.
    /// </summary>
    [HarmonyPatch(typeof(BlockGroup), "GetItemFilterWeight")]
    internal static class ShulkerBoxWeight
    {
        /// <summary>
        /// 1.6666666 is about 5/3. A weight of 3 becomes 5 and 6 becomes 10, while 0 stays 0. The
        /// name match is exact and case-sensitive.
        /// </summary>
        private static void Postfix(Placeable __0, ref int __result)
        {
            if (__0 && __0.Name == Registration.BlockName)
                __result = Mathf.RoundToInt(__result * 1.6666666f);
        }
    }
}
