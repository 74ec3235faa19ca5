using System;
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    // Shows the staff's current form as a small creature model on the staff,
    // rebuilt whenever the form stored on the item or the player changes.
    public class EmberTopper : MonoBehaviour
    {
        /// <summary>
        /// Last form built; Update rebuilds only when the looked-up form differs from this.
        /// </summary>
        public string Form;
        public float TargetSize = .5f;

        float _next;

        public void Build(string form)
        {
            Form = form;
            var old = transform.Find("EmberCreature");
            // DestroyImmediate rather than Destroy so the old figure is gone before the new one is
            // built under the same parent.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            try
            {
                HenModel.BuildCreature(form, transform, TargetSize);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't build an ember " + form + " for the staff: " + e.Message);
                // A failed build may leave a half-made figure behind; it is removed, while Form
                // keeps the new value so Update does not retry every half second.
                var old2 = transform.Find("EmberCreature");
                if (old2 != null) UnityEngine.Object.DestroyImmediate(old2.gameObject);
            }
        }

        // checks twice a second: the dropped item's form, else the holding player's form
        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + .5f;
            string form = null;

            // A dropped item carries its own form; only when not dropped does the holding player's
            // stored form apply.
            var drop = GetComponentInParent<ItemDrop>();
            if (drop != null && drop.m_itemData != null)
                form = HenStaff.FormOf(drop.m_itemData);
            else
            {
                var player = GetComponentInParent<Player>();
                var nv = player != null ? Access.NView(player) : null;
                if (nv != null && nv.IsValid())
                    form = nv.GetZDO().GetString(HenStaff.PlayerFormKey, Cfg.HenDefaultForm.Value);
            }

            if (string.IsNullOrEmpty(form) || form == Form) return;
            // Ineligible forms leave the current figure in place rather than clearing it.
            if (!Eligibility.IsEmberFormEligible(form, out _)) return;
            Build(form);
        }
    }
}
