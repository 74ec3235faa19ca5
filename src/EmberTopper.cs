/*
 * Shows the held form as a small creature model on the staff. Twice a second it reads the form
 * either from the item data (when the staff sits under an ItemDrop) or from the holding Player's
 * ZDO. When that form differs from the one last built and the style can show it, it rebuilds a
 * child named "EmberCreature" under its own transform. Build always removes the previous child
 * first, then asks HenModel.BuildCreature for a new one at TargetSize using the style found by
 * StyleId.
 */
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>
    /// A small creature on top of the staff, in place of the ember, that changes shape to match
    /// the held form. Built at runtime from the staff style's recipe.
    /// </summary>
    public class EmberTopper : MonoBehaviour
    {
        public float TargetSize = 0.5f;
        public string StyleId = "ember";
        public string Form;
        /// <summary>
        /// Time.time before which Update does nothing, so the form lookup runs at most every 0.5 s.
        /// </summary>
        private float _next;

        public void Build(string form)
        {
            // Form is recorded before building, so a form whose build throws is not retried by
            // Update until the held form changes.
            Form = form;
            var old = transform.Find("EmberCreature");
            // DestroyImmediate rather than Destroy removes the old child at once. Otherwise the
            // new child and the catch path's Find would run while the old "EmberCreature" still
            // exists.
            if (old != null) Object.DestroyImmediate(old.gameObject);
            try
            {
                HenModel.BuildCreature(form, transform, TargetSize, StaffStyle.Get(StyleId));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't build a {StyleId} {form} for the staff: {e.Message}");
                // A build that throws part way can leave a partly made child; removing it means no
                // broken model stays on the staff.
                var half = transform.Find("EmberCreature");
                if (half != null) Object.DestroyImmediate(half.gameObject);
            }
        }

        /// <summary>
        /// Twice a second, looks up the form to show: from the item's own data when the staff is
        /// an item, otherwise from the holding player's ZDO. Rebuilds when the form changes.
        /// </summary>
        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            var style = StaffStyle.Get(StyleId);
            string form = null;
            var item = GetComponentInParent<ItemDrop>();
            if (item != null && item.m_itemData != null)
                form = style.FormOf(item.m_itemData);
            else
            {
                var holder = GetComponentInParent<Player>();
                var nv = holder != null ? Access.NView(holder) : null;
                if (nv != null && nv.IsValid())
                    form = style.HeldForm(nv.GetZDO());
            }
            // A null or empty form means there is nothing to show, and an unchanged form needs no
            // rebuild.
            if (string.IsNullOrEmpty(form) || form == Form) return;
            if (!style.CanShow(form)) return;     // can't be shown; keep the old form
            Build(form);
        }
    }
}
