/*
 * capture packs the zdo's extra data into bytes and restore writes it back onto the same zdo. the
 * layout is a version int, the prefab hash, then seven typed sections (floats, vectors,
 * quaternions, ints, longs, strings, byte arrays), each a count followed by hash and value pairs.
 * keys that SkipInSnapshot marks are left out on both sides. readprefab only peeks at the header,
 * so callers can learn the original body without changing anything. write and read must walk the
 * sections in the same order, or every later section reads the wrong bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace ChaosPolymorph;
internal static class Snapshot
{
    /// <summary>
    /// readprefab and restore give 0 for any other version, so a change to the layout has to move
    /// this number.
    /// </summary>
    private const int Version = 1;
    public static byte[] Capture(ZDO zdo)
    {
        var pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(zdo.GetPrefab());
        ZDOExtraData.GetData(zdo.m_uid, out var floats, out var vec3s, out var quats,
                             out var ints, out var longs, out var strings,
                             out var byteArrays, out _);
        Write(pkg, floats, (p, v) => p.Write(v));
        Write(pkg, vec3s, (p, v) => p.Write(v));
        Write(pkg, quats, (p, v) => p.Write(v));
        Write(pkg, ints, (p, v) => p.Write(v));
        Write(pkg, longs, (p, v) => p.Write(v));
        // a null string goes in as empty, so it comes back as "" and not null.
        Write(pkg, strings, (p, v) => p.Write(v ?? ""));
        Write(pkg, byteArrays, (p, v) => p.Write(v ?? Array.Empty<byte>()));
        return pkg.GetArray();
    }
    public static int ReadPrefab(byte[] data)
    {
        // version and prefab hash are two 4-byte ints, so anything under 8 bytes, an empty array
        // included, cannot hold a header and reads as 0.
        if (data == null || data.Length < 8) return 0;
        try
        {
            var pkg = new ZPackage(data);
            // 0 tells callers there is no usable snapshot; a truncated package throws and ends up
            // at 0 too.
            return pkg.ReadInt() != Version ? 0 : pkg.ReadInt();
        }
        catch
        {
            return 0;
        }
    }
    public static int Restore(ZDO zdo, byte[] data)
    {
        try
        {
            var pkg = new ZPackage(data);
            if (pkg.ReadInt() != Version) return 0;
            int prefab = pkg.ReadInt();
            // the current keys are gathered before anything is written. each hash the snapshot
            // restores is struck off its set, and whatever is left over is what the temporary body
            // added.
            ZDOExtraData.GetData(zdo.m_uid, out var floats, out var vec3s, out var quats,
                                 out var ints, out var longs, out var strings,
                                 out var byteArrays, out _);
            // the critter built itself with the temporary body's stats.
            // those values have to go, or the original comes back
            // with the temporary body's health.
            var addedF = Keys(floats);
            var addedV = Keys(vec3s);
            var addedQ = Keys(quats);
            var addedI = Keys(ints);
            var addedL = Keys(longs);
            var addedS = Keys(strings);
            var addedB = Keys(byteArrays);
            Read(pkg, p => p.ReadSingle(), (h, v) => { zdo.Set(h, v); addedF.Remove(h); });
            Read(pkg, p => p.ReadVector3(), (h, v) => { zdo.Set(h, v); addedV.Remove(h); });
            Read(pkg, p => p.ReadQuaternion(), (h, v) => { zdo.Set(h, v); addedQ.Remove(h); });
            Read(pkg, p => p.ReadInt(), (h, v) => { zdo.Set(h, v, false); addedI.Remove(h); });
            Read(pkg, p => p.ReadLong(), (h, v) => { zdo.Set(h, v); addedL.Remove(h); });
            Read(pkg, p => p.ReadString(), (h, v) => { zdo.Set(h, v); addedS.Remove(h); });
            Read(pkg, p => p.ReadByteArray(), (h, v) => { zdo.Set(h, v); addedB.Remove(h); });
            // anything the temporary body wrote that we do not know, take out too.
            int removed = addedF.Count + addedV.Count + addedQ.Count + addedI.Count
                + addedL.Count + addedS.Count + addedB.Count;
            // these keys exist now but were never in the snapshot, so they are deleted outright.
            foreach (int h in addedF) zdo.RemoveFloat(h);
            foreach (int h in addedV) zdo.RemoveVec3(h);
            foreach (int h in addedQ) zdo.RemoveQuaternion(h);
            foreach (int h in addedI) zdo.RemoveInt(h);
            foreach (int h in addedL) zdo.RemoveLong(h);
            foreach (int h in addedS) zdo.RemoveString(h);
            foreach (int h in addedB) zdo.RemoveByteArray(h);
            if (removed > 0)
                Caster.Debug($"revert removed {removed} values the temporary body added");
            return prefab;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Snapshot restore failed: {e.Message}");
            // a failure partway through leaves the sections read before it already written to the
            // zdo.
            return 0;
        }
    }
    /// <summary>
    /// this helper shares its name with the Keys class, which is why the skip check spells out
    /// ChaosPolymorph.Keys.
    /// </summary>
    private static HashSet<int> Keys<T>(List<KeyValuePair<int, T>> list)
    {
        var keys = new HashSet<int>();
        if (list == null) return keys;
        foreach (var kv in list)
        {
            if (!ChaosPolymorph.Keys.SkipInSnapshot(kv.Key))
                keys.Add(kv.Key);
        }
        return keys;
    }
    private static void Write<T>(ZPackage pkg, List<KeyValuePair<int, T>> list, Action<ZPackage, T> write)
    {
        // the critter's personal state goes neither in nor out.
        var kept = list == null ? new List<KeyValuePair<int, T>>() :
                   list.Where(kv => !ChaosPolymorph.Keys.SkipInSnapshot(kv.Key)).ToList();
        // the count is of kept entries only, so read loops over exactly the pairs written here.
        pkg.Write(kept.Count);
        foreach (var kv in kept)
        {
            pkg.Write(kv.Key);
            write(pkg, kv.Value);
        }
    }
    private static void Read<T>(ZPackage pkg, Func<ZPackage, T> read, Action<int, T> apply)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int hash = pkg.ReadInt();
            apply(hash, read(pkg));
        }
    }
}
