// Stand-in for the game's own classes, with only the members that the mod and Host touch. The methods
// that the mod patches are kept from inlining, so Harmony's patch always runs.
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Enemies;
using UnityEngine;

namespace Assets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance;
        public PlayerMovement playerMovement;
        public PlayerInventory inventory;
    }

    public class PlayerMovement
    {
        public LayerMask whatIsGround;
    }

    public class PlayerInventory
    {
        public int goldInt;
        public PlayerXp playerXp = new();
        public void ChangeGold(int amount) => goldInt += amount;
    }

    public class PlayerXp
    {
        public int level = 1;
        public void LevelUp() => level++;
    }

    public class PlayerCamera : MonoBehaviour
    {
        public static PlayerCamera Instance;
        public Camera camera;
    }
}

namespace Assets.Scripts.Actors.Enemies
{
    public class Enemy : MonoBehaviour
    {
        public bool isBoss;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitEnemy() { }
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups
{
    public class PlayerHealth : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerDied() { }
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Interactables
{
    public enum EChest { Normal, Gold }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Chests
{
    public class InteractableChest : MonoBehaviour
    {
        public Interactables.EChest chestType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact() { }
    }
}

public class EffectManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnEnemyDied(Enemy enemy)
    {
        GameManager.Instance.kills++;
        Object.Destroy(enemy.gameObject);
    }
}

public class GameManager
{
    public static GameManager Instance = new();
    public int stage = -1;
    public int kills;
}
