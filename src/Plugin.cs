/*
 * BepInEx calls Load, which keeps the logger, registers MobRig with IL2CPP, applies every Harmony
 * patch in this assembly and then adds MinecraftMode.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace MegabonkSteve;

[BepInPlugin(nameof(MegabonkSteve), nameof(MegabonkSteve), "1.0.0")]
public class Plugin : BasePlugin
{
    internal static ManualLogSource Logger;

    public override void Load()
    {
        Logger = Log;
        ClassInjector.RegisterTypeInIl2Cpp<MobRig>();
        new Harmony(nameof(MegabonkSteve)).PatchAll();
        AddComponent<MinecraftMode>();
    }
}
