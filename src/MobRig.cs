using System;
using Assets.Scripts.Actors.Enemies;
using HarmonyLib;
using UnityEngine;

namespace MegabonkSteve;

// Put on each enemy that spawns in Minecraft mode; the boss chest looks for bossKind.
public class MobRig : MonoBehaviour
{
    public MobRig(IntPtr ptr) : base(ptr) { }

    public bool bossKind;
}

[HarmonyPatch(typeof(Enemy), nameof(Enemy.InitEnemy))]
internal static class Patch_RigEnemy
{
    private static void Postfix(Enemy __instance)
    {
        if (MinecraftMode.Active) __instance.gameObject.AddComponent<MobRig>().bossKind = __instance.isBoss;
    }
}
