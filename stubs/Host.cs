// Stand-in for the game's host program and BepInEx's loader: it boots the plugins, loads the scenes,
// steps the frames and feeds a player's input. The example and the tests drive the game through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public const float Step = 0.05f;
    public const int GroundLayer = 6;
    private static readonly Dictionary<Type, MethodInfo> updates = new();

    /// <summary>
    /// Only the given assembly is scanned, and plugins load in reflection order, while BepInEx's
    /// chainloader reads the plugins folder and orders plugins by their dependencies.
    /// </summary>
    public static void Boot(string gameDir, Assembly plugin)
    {
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config")).FullName;
        var log = new ManualLogSource("BepInEx");
        foreach (var t in plugin.GetTypes())
        {
            var info = t.GetCustomAttribute<BepInPlugin>();
            if (info == null || !typeof(BasePlugin).IsAssignableFrom(t)) continue;
            log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
            ((BasePlugin)Activator.CreateInstance(t)).Load();
        }
    }

    public static void NewRun()
    {
        if (MyPlayer.Instance != null) Object.Kill(MyPlayer.Instance.gameObject);
        LoadMap();
        var go = new GameObject("Player");
        Object.DontDestroyOnLoad(go);
        var p = go.AddComponent<MyPlayer>();
        p.playerMovement = new PlayerMovement { whatIsGround = 1 << GroundLayer };
        p.inventory = new PlayerInventory();
        go.AddComponent<PlayerHealth>();
        var cam = new GameObject("Camera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        PlayerCamera.Instance = cam.AddComponent<PlayerCamera>();
        PlayerCamera.Instance.camera = cam.AddComponent<Camera>();
        MyPlayer.Instance = p;
        GameManager.Instance.stage = 0;
        GameManager.Instance.kills = 0;
    }

    public static void NextStage()
    {
        GameManager.Instance.stage++;
        LoadMap();
    }

    private static void LoadMap()
    {
        Object.LoadScene();
        var ground = new GameObject("Ground") { layer = GroundLayer };
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(400f, 1f, 400f);
        var iconMat = new Material(Shader.Find("Unlit/Texture"));
        foreach (var (x, z) in new[] { (12f, 6f), (-15f, 9f), (5f, -18f) })
        {
            var chest = new GameObject("Chest");
            chest.transform.position = new Vector3(x, 0f, z);
            chest.AddComponent<InteractableChest>();
            var icon = new GameObject("MinimapIcon");
            icon.transform.SetParent(chest.transform, false);
            icon.transform.localPosition = new Vector3(0f, 10f, 0f);
            icon.AddComponent<MeshRenderer>().sharedMaterial = iconMat;
        }
    }

    /// <summary>
    /// Only Update runs each step; Start, LateUpdate and FixedUpdate never run, unlike in Unity's
    /// player loop.
    /// </summary>
    private static void Frame()
    {
        Time.Advance(Step);
        foreach (var go in Object.all.ToArray())
        {
            if (!go.activeInHierarchy) continue;
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour { enabled: true } || !c) continue;
                var t = c.GetType();
                if (!updates.TryGetValue(t, out var m))
                    updates[t] = m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(c, null);
            }
        }
        Object.RunDestroys();
        Input.Clear();
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / Step); i++) Frame();
    }

    public static void Press(KeyCode key)
    {
        Input.key = key;
        Frame();
    }

    public static void Click(float x, float y)
    {
        Input.mousePosition = new Vector3(x, y, 0f);
        Input.button = 0;
        Frame();
    }

    public static void Goto(float x, float z) => MyPlayer.Instance.transform.position = new Vector3(x, 0f, z);

    public static void Look(float x, float z) =>
        MyPlayer.Instance.transform.rotation = Quaternion.LookRotation(new Vector3(x, 0f, z) - MyPlayer.Instance.transform.position);

    public static Enemy SpawnEnemy(bool boss)
    {
        var t = MyPlayer.Instance.transform;
        var go = new GameObject(boss ? "Boss" : "Enemy");
        go.transform.position = t.position + t.forward * 5f;
        var e = go.AddComponent<Enemy>();
        e.isBoss = boss;
        e.InitEnemy();
        return e;
    }

    public static void Kill(Enemy enemy) => EffectManager.OnEnemyDied(enemy);

    public static void Die()
    {
        MyPlayer.Instance.GetComponent<PlayerHealth>().PlayerDied();
        GameManager.Instance.stage = -1;
        Object.Kill(MyPlayer.Instance.gameObject);
        MyPlayer.Instance = null;
    }

    public static void Open(InteractableChest chest) => chest.Interact();
}
