/*
 * Each player carries this component on every peer. Update compares the form string in the
 * player's ZDO with the form being shown, and on a change Switch tears down the old body and
 * builds the new one. The local owner also drains eitr on a timer and ends the disguise when the
 * pool runs dry or the player dies. Each LateUpdate hides the player's own renderers, copies
 * matching animator values onto the creature copy and mirrors the held weapon onto its hand bone.
 * The static Active map, kept in step by Switch and OnDestroy, is what IsFriend consults for the
 * AI patches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChaosPolymorph;

/// <summary>
/// The mask staff's disguise: a copied creature body shown where the player stands,
/// driven by the player's own animator values, with the player's held weapon copied
/// onto the creature's right-hand bone when the creature prefab has one.
///
/// The worn form lives in the player's ZDO (<see cref="Key"/>), so every peer shows
/// it; nearby creatures read <see cref="Disguise.Active"/> when choosing targets
/// (via <see cref="BaseAI_IsEnemy_Patch"/>).
/// </summary>
public class Disguise : MonoBehaviour
{
    /// <summary>
    /// A per-player ZDO string. Empty means no disguise; any other value is the name of the
    /// creature prefab being worn.
    /// </summary>
    public static readonly int Key = "ChaosPolymorph_Disguise".GetStableHashCode();

    // Which players are disguised and as which creature family, for the patched
    // BaseAI.IsEnemy/FindEnemy checks (the ZDO Key above is the network truth).
    internal static readonly Dictionary<Character, string> Active = new();

    /// <summary>
    /// Harmony field refs reach private game fields: the character's visual root, its animator, the
    /// humanoid's equipment visuals and the item instance in its right hand.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> VisualRef =
        AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
    private static readonly AccessTools.FieldRef<Character, Animator> AnimRef =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisEqRef =
        AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemRef =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

    private Player _p;
    private ZNetView _nv;
    private GameObject _visual;
    private Animator _anim;
    private Transform _hand;
    private GameObject _handSrc;
    /// <summary>
    /// The viking's current right-hand item instance and the copy made from it under _hand. The
    /// copy is a child of the disguise body.
    /// </summary>
    private GameObject _handCopy;

    /// <summary>
    /// The form currently shown on this peer, compared every frame against the ZDO value.
    /// </summary>
    private string _form = "";
    private struct Param
    {
        public int Hash;
        public AnimatorControllerParameterType Type;
    }
    /// <summary>
    /// Animator values that both controllers have with the same type. Build fills the list and each
    /// LateUpdate replays it.
    /// </summary>
    private readonly List<Param> _params = new();
    /// <summary>
    /// Renderers this component switched off, so Unhide restores only those. _scratch is a reused
    /// list, so no new list is allocated every frame.
    /// </summary>
    private readonly List<Renderer> _hidden = new();
    private readonly List<Renderer> _scratch = new();

    // The quality of the staff that put this disguise on, and the owner's next drain tick.
    private int _quality = 1;
    private float _nextTick;
    private float _shrink = 1f; // the factor fitting the form's mesh into the size cap — the hand prop copy is scaled by the same factor

    /// <summary>
    /// Returns empty when the player or its network view is missing or invalid, as well as when
    /// nothing is worn.
    /// </summary>
    public static string FormOf(Player p)
    {
        var nv = p != null ? Access.NView(p) : null;
        if (nv == null || !nv.IsValid())
            return "";
        return nv.GetZDO().GetString(Key, "");
    }

    private void Awake()
    {
        _p = GetComponent<Player>();
        _nv = GetComponent<ZNetView>();
    }

    private bool IsLocal => _p != null && _p == Player.m_localPlayer;

    private void Update()
    {
        if (_nv == null || !_nv.IsValid())
            return;

        // Everyone: the ZDO is the shared truth for which form is worn.
        string want = _nv.GetZDO().GetString(Key, "");
        // Also runs on the first frame if the ZDO already holds a form, so a peer that joins late
        // still builds the body.
        if (want != _form)
            Switch(want);

        // Only the local player's peer drains eitr; other peers just show the body.
        if (IsLocal && _form.Length > 0)
            OwnerTick();
    }

    public void BeginOwner(string form, int quality)
    {
        _quality = Math.Max(1, quality);
        // The first drain comes one full interval after the start, not immediately.
        _nextTick = Time.time + MaskStaff.TickInterval(_quality);
        // Writing the ZDO is what makes every peer, this one included, build the body on its next
        // Update.
        _nv.GetZDO().Set(Key, form);
        if (MaskStaff.SE != null)
            _p.GetSEMan().AddStatusEffect(MaskStaff.SE.NameHash(), true);
        Caster.Debug($"masquerade: {form}, drain {Cfg.MaskDrain.Value} eitr every {MaskStaff.TickInterval(_quality):0.##}s (Q{_quality})");
    }

    public void EndOwner()
    {
        _nv.GetZDO().Set(Key, "");
        if (MaskStaff.SE != null)
            _p.GetSEMan().RemoveStatusEffect(MaskStaff.SE.NameHash(), true);
    }

    private void OwnerTick()
    {
        // Death ends the disguise with no message, because why is null.
        if (_p.IsDead())
        {
            MaskStaff.End(_p, null);
            return;
        }
        if (Time.time < _nextTick)
            return;
        // The next tick is scheduled before the eitr check, using the stored quality of the staff
        // that cast it.
        _nextTick = Time.time + MaskStaff.TickInterval(_quality);

        float cost = Math.Max(0f, Cfg.MaskDrain.Value);
        // Eitr below the cost ends the disguise; equal or more pays it. With a cost of 5, 4 eitr
        // ends it, and 5 eitr drains to 0.
        if (_p.GetEitr() < cost)
        {
            MaskStaff.End(_p, "Your eitr runs out and the disguise falls away.");
            return;
        }
        _p.UseEitr(cost);
    }

    // Every peer: swap the visible body when the form changes.
    private void Switch(string want)
    {
        // _form is updated first, so a failed build isn't retried every frame.
        _form = want;

        // Old disguise out. When dissolving, the player's own shape comes back.
        DestroyVisual();
        Vector3 at = transform.position + Vector3.up * 0.8f;
        if (want.Length == 0)
        {
            // With no form, the player leaves Active, the viking's renderers come back and the
            // green burst plays.
            Active.Remove(_p);
            Unhide();
            if (Cfg.MaskCastEffect.Value)
                EmberFx.Burst(at, 1.2f, false, MaskStaff.Green);
            return;
        }

        // Active stores the family, not the form, so IsFriend matches every creature of that
        // family.
        Active[_p] = CreatureCatalog.Family(want);

        try { Build(want); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't build the {want} disguise: {e}");
            // Clears any half-built pieces. _visual stays null, so the check below unhides the
            // viking.
            DestroyVisual();
        }
        if (Cfg.MaskCastEffect.Value)
            EmberFx.Burst(at, 1.2f, false, MaskStaff.Green);
        if (Cfg.MaskPlaySound.Value)
            Fx.CreatureSound(want, transform.position, IsLocal);
        // Covers a null graphics device or a failed build. The player shows normally but is still
        // listed in Active.
        if (_visual == null)
            Unhide(); // no mesh to wear (graphics off): the viking form stays, unhidden
    }

    private void Build(string form)
    {
        // A peer with no graphics device builds nothing but still tracks the form and Active.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;

        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(form);

        // A copy of the creature's visual, shared with the ember form's HenModel.
        GameObject mesh = HenModel.CopyVisual(form, transform, out var rootAnim);
        if (mesh == null)
            return;
        mesh.name = "ChaosPolymorph_Disguise";
        var oldRot = prefab.transform.rotation;
        // Places the copy where the creature's animator sits relative to its prefab root, with the
        // prefab's own rotation undone. The copy takes the animator's world scale.
        mesh.transform.localPosition = Quaternion.Inverse(oldRot) * (rootAnim.transform.position - prefab.transform.position);
        mesh.transform.localScale = rootAnim.transform.lossyScale;

        // Cap the shown mesh at Cfg.MaskMaxHeight / Cfg.MaskMaxLength, measured from its
        // own renderers relative to the disguise's root.
        Bounds b = HenModel.BoundsIn(transform, mesh);
        float h = b.size.y;
        float L = Mathf.Max(b.size.x, b.size.z);
        float s = 1f;
        // Each limit can only shrink the mesh. A mesh 4 high and 3 long against limits of 2 and 2
        // gives s = min(0.5, 0.667) = 0.5. The 0.01 floors avoid dividing by near-zero sizes.
        if (h > Cfg.MaskMaxHeight.Value && h > 0.01f)
            s = Mathf.Min(s, Cfg.MaskMaxHeight.Value / h);
        if (L > Cfg.MaskMaxLength.Value && L > 0.01f)
            s = Mathf.Min(s, Cfg.MaskMaxLength.Value / L);
        // Position scales with size, so the offset from the root stays in proportion.
        if (s < 1f) { mesh.transform.localScale *= s; mesh.transform.localPosition *= s; }

        _anim = mesh.GetComponent<Animator>();
        _params.Clear();
        var src = AnimRef(_p); // the viking's own animator
        if (_anim != null)
        {
            // Always animate, so the copy doesn't freeze when culled.
            _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _anim.enabled = true;
            if (src != null)
            {
                var srcType = new Dictionary<int, AnimatorControllerParameterType>();
                // Only Float and Bool values present on both animators with the same type are
                // shared. Triggers, ints and values the viking lacks are left alone.
                foreach (var prm in src.parameters)
                    srcType[prm.nameHash] = prm.type;
                foreach (var prm in _anim.parameters)
                {
                    if (prm.type != AnimatorControllerParameterType.Float && prm.type != AnimatorControllerParameterType.Bool)
                        continue;
                    if (srcType.TryGetValue(prm.nameHash, out var t) && t == prm.type)
                        _params.Add(new Param { Hash = prm.nameHash, Type = prm.type });
                }
            }
        }

        // The copied weapon: only when the creature prefab is a humanoid with a right-hand
        // bone, found in the copy by its path under the animator root.
        _hand = null;
        var humanoid = prefab.GetComponent<Humanoid>();
        var srcVis = humanoid != null ? prefab.GetComponent<VisEquipment>() : null;
        if (srcVis != null && srcVis.m_rightHand != null)
        {
            // The bone's path under the creature's animator root is used again to find the
            // matching bone in the copy. An empty path means the root itself.
            string rel = RelPath(srcVis.m_rightHand, rootAnim.transform);
            if (rel != null)
                _hand = rel.Length == 0 ? mesh.transform : mesh.transform.Find(rel);
        }

        // Stored for LateUpdate, which scales the hand copy by the same factor.
        _shrink = s;
        _visual = mesh;

        Caster.Debug($"disguise {form}: size {b.size} -> scale {s:0.##}, {_params.Count} animator values shared, hand {(_hand != null ? _hand.name : "none")}");
    }

    // Every peer, every frame: keep the viking hidden, drive the copy's animator and
    // keep the copied hand item in step with what the viking holds.
    private void LateUpdate()
    {
        if (_visual == null)
            return;
        // Runs again every frame, so renderers added later, such as new equipment, are hidden too.
        HideViking();

        var srcAnim = AnimRef(_p);
        if (_anim != null && srcAnim != null)
            foreach (var prm in _params)
            {
                if (prm.Type == AnimatorControllerParameterType.Float)
                    _anim.SetFloat(prm.Hash, srcAnim.GetFloat(prm.Hash));
                else
                    _anim.SetBool(prm.Hash, srcAnim.GetBool(prm.Hash));
            }

        if (_hand == null)
            return;

        // Re-copy the viking's right-hand item whenever it changes.
        var vis = VisEqRef(_p);
        var cur = vis != null ? RightItemRef(vis) : null;
        // If the item hasn't changed, the existing copy is kept.
        if (cur == _handSrc)
            return;
        // The old copy goes before a new one is made. An empty hand leaves no copy.
        if (_handCopy != null)
            Destroy(_handCopy);
        _handCopy = null;
        _handSrc = cur;
        if (cur == null)
            return;
        _handCopy = UnityEngine.Object.Instantiate(cur, _hand);
        // Same local pose relative to the hand bone; world size matches the source's,
        // scaled by the disguise's shrink factor.
        _handCopy.transform.localPosition = cur.transform.localPosition;
        _handCopy.transform.localRotation = cur.transform.localRotation;
        // Each local scale axis is the wanted world scale divided by the hand's world scale. A
        // source at world 1, shrink 0.5 and a hand at world 0.25 give local 2, so the copy shows
        // at 0.5. An axis near zero falls back to 1.
        Vector3 wanted = cur.transform.lossyScale * _shrink;
        Vector3 handScale = _hand.lossyScale;
        _handCopy.transform.localScale = new Vector3(
            Mathf.Abs(handScale.x) > 1e-5f ? wanted.x / handScale.x : 1f,
            Mathf.Abs(handScale.y) > 1e-5f ? wanted.y / handScale.y : 1f,
            Mathf.Abs(handScale.z) > 1e-5f ? wanted.z / handScale.z : 1f);
        foreach (var r in _handCopy.GetComponentsInChildren<Renderer>(true))
            r.forceRenderingOff = false; // the source may be hidden by HideViking; the copy must show
    }

    // Hides the viking's renderers with forceRenderingOff, remembering which ones this
    // component turned off so Unhide restores only those.
    private void HideViking()
    {
        GameObject v = VisualRef(_p);
        if (v == null)
            return;
        // Fills the reused list, inactive children included.
        v.GetComponentsInChildren<Renderer>(true, _scratch);
        foreach (var r in _scratch)
        {
            // Renderers that are already off are skipped and not recorded, so Unhide won't turn on
            // ones that something else hid.
            if (r == null || r.forceRenderingOff)
                continue;
            r.forceRenderingOff = true;
            _hidden.Add(r);
        }
    }

    private void Unhide()
    {
        foreach (var r in _hidden)
            if (r != null)
                r.forceRenderingOff = false;
        _hidden.Clear();
    }

    private void DestroyVisual()
    {
        if (_visual != null)
            UnityEngine.Object.Destroy(_visual);
        _visual = null;
        _anim = null;
        _hand = null;
        _handSrc = null;
        // The hand copy is a child of _visual, so destroying the body also destroys the copy.
        _handCopy = null;
        _params.Clear();
    }

    private void OnDestroy()
    {
        // Whenever the component goes away, the player leaves Active and the renderers are
        // restored.
        Active.Remove(_p);
        DestroyVisual();
        Unhide();
    }

    /// <summary>Path from root to t (inclusive of neither); null if t isn't under root.</summary>
    private static string RelPath(Transform t, Transform root)
    {
        // Names are collected from t upward and reversed once root is reached. With root R and t
        // at R/Arm/Hand the result is "Arm/Hand"; t equal to root gives an empty string.
        var parts = new List<string>();
        while (t != null)
        {
            if (t == root)
            {
                parts.Reverse();
                return string.Join("/", parts);
            }
            parts.Add(t.name);
            t = t.parent;
        }
        return null;
    }

    /// <summary>
    /// The AI-side check: is this creature of the same family as the disguise the
    /// player is wearing right now? Used to keep it from treating the player as an enemy.
    /// </summary>
    public static bool IsFriend(Character player, Character creature)
    {
        // Turned off by the setting, and never applies between two players.
        if (!Cfg.MaskSameKind.Value || player == null || creature == null || creature is Player)
            return false;
        // A player who isn't disguised is never a friend.
        if (!Active.TryGetValue(player, out string form))
            return false;
        string fam = CreatureCatalog.Family(Polymorph.CurrentPrefabName(creature));
        return string.Equals(fam, form, StringComparison.OrdinalIgnoreCase);
    }
}
