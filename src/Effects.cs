using UnityEngine;
namespace ChaosPolymorph;
internal static class Effects
{
    public const string RPC_FX = "ChaosPolymorph_FX";
    // sent to every peer, each one spawns the configured effects.
    public static void Broadcast(Vector3 pos)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_FX, pos);
    }
    public static void Handle(long sender, Vector3 pos)
    {
        if (ZNetScene.instance == null) return;
        foreach (string name in Cfg.Effects)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // anything with a ZNetView would make a network object per RPC.
            if (prefab == null || prefab.GetComponent<ZNetView>() != null) continue;
            Object.Instantiate(prefab, pos, Quaternion.identity);
        }
    }
}
