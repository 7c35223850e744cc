/*
 * When a boss enemy dies in Minecraft mode, a gold treasure chest is placed near its body by
 * cloning a chest already in the map. The Harmony postfix on the enemy-death handler checks for a
 * boss MobRig and passes the body position to Spawn. Spawn picks a source chest, grounds the
 * position with a raycast, then clones and retypes the chest before playing a puff effect, a sound
 * and a toast.
 */
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using HarmonyLib;
using UnityEngine;

namespace MegabonkSteve
{
    internal static class McBossChest
    {
        public static void Spawn(Vector3 around)
        {
            var p = MyPlayer.Instance;
            if (p == null) return;
            InteractableChest src = null;
            // Takes the first active chest whose name lacks the BossChest prefix, so an earlier
            // boss chest is never used as the template.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<InteractableChest>())
                if (c != null && c.gameObject.activeInHierarchy && !c.gameObject.name.StartsWith("BossChest"))
                { src = c; break; }
            if (src == null)
            {
                Plugin.Logger.LogInfo("Boss chest: no chest in the map to copy");
                return;
            }
            Vector3 pos;
            // Ground layers come from the player's movement settings, and a mask of -1 hits every
            // layer when movement is missing.
            int mask = p.playerMovement != null ? p.playerMovement.whatIsGround.value : -1;
            // Casts down from 60 units above the spot for up to 300 units, ignoring triggers. If
            // nothing is hit, the chest goes 6 units in front of the player.
            if (Physics.Raycast(around + Vector3.up * 60f, Vector3.down, out var hit, 300f, mask,
                    QueryTriggerInteraction.Ignore))
                pos = hit.point;
            else
                pos = p.transform.position + p.transform.forward * 6f;
            // clone a map chest as is, then drop its old MC_Chest child
            var go = UnityEngine.Object.Instantiate(src.gameObject, pos, Quaternion.identity);
            // The search above skips this name, so later boss chests still clone a map chest.
            go.name = "BossChest(Clone)";
            go.SetActive(true);
            var oldObj = go.transform.Find("MC_Chest");
            // The child is renamed before Destroy because Unity removes objects only at the end of
            // the frame, so a lookup of MC_Chest on this clone in the same frame will not return
            // it.
            if (oldObj != null) { oldObj.name = "MC_Chest_old"; UnityEngine.Object.Destroy(oldObj.gameObject); }
            var ic = go.GetComponent<InteractableChest>();
            if (ic != null) ic.chestType = EChest.Gold;
            Fx.Puffs(pos + Vector3.up * 1.5f, new Color(1f, 0.85f, 0.3f), 18, 7f, 2f);
            McSound.PlayAt("entity.lightning_bolt.impact", pos, 0.6f, 1.3f);
            var mode = MinecraftMode.Instance;
            if (mode != null) mode.Toast("The boss dropped a treasure chest!");
            Plugin.Logger.LogInfo("Boss chest placed at " + pos);
        }
    }

    // boss dies -> chest near the body
    [HarmonyPatch(typeof(EffectManager), "OnEnemyDied")]
    internal static class Patch_BossChestOnDeath
    {
        private static void Postfix(Enemy enemy)
        {
            // Exceptions are caught and logged as a warning rather than thrown out of the patched
            // method.
            if (!MinecraftMode.Active || enemy == null) return;
            try
            {
                // Only enemies with a MobRig child whose bossKind is set drop a chest.
                var rig = enemy.GetComponentInChildren<MobRig>();
                if (rig != null && rig.bossKind)
                    McBossChest.Spawn(enemy.transform.position);
            }
            catch (System.Exception e) { Plugin.Logger.LogWarning("boss chest: " + e.Message); }
        }
    }
}
