/*
 * Keeps the run's state from frame to frame: the player last seen, the zone, a timed toast message
 * and the items bought this run. Awake builds an overlay canvas with two text lines and hands
 * DrawInventory and Give to the trade panel, so bought items are counted here and listed on the
 * lower line. Active becomes true once Awake has set Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Actors.Player;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkSteve;

// The mode itself: each frame it follows the run and the zone, ticks the stations, effects and
// advancements, hands E to the trade panel or the stations and draws the HUD.
public class MinecraftMode : MonoBehaviour
{
    public MinecraftMode(IntPtr ptr) : base(ptr) { }

    public static MinecraftMode Instance;
    public static bool Active => Instance != null;

    private McTradeUi trade;
    private MyPlayer player;
    private int zone;
    private Text hudLine, invLine;
    private string toast;
    private float toastUntil;
    private readonly Dictionary<ItemDef, int> inventory = new();

    private void Awake()
    {
        Instance = this;
        trade = new McTradeUi(DrawInventory, Give);
        var hud = new GameObject("MC_HUD");
        DontDestroyOnLoad(hud);
        var c = hud.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 6000 draws this canvas above canvases with a lower order.
        c.sortingOrder = 6000;
        // The UI scale grows with screen height in 360-pixel steps and is never below 2: at 1080
        // pixels it is 3.
        hud.AddComponent<CanvasScaler>().scaleFactor = Mathf.Max(2f, Mathf.Round(Screen.height / 360f));
        hudLine = HudText(hud.transform, -30f);
        invLine = HudText(hud.transform, -42f);
    }

    private static Text HudText(Transform parent, float y)
    {
        var go = McAchievements.NewUi("t", typeof(RectTransform), typeof(Text), typeof(Shadow));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(0f, y); rt.sizeDelta = new Vector2(300f, 10f);
        var t = go.GetComponent<Text>();
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = 8; t.alignment = TextAnchor.MiddleCenter; t.raycastTarget = false;
        return t;
    }

    private void Update()
    {
        var p = MyPlayer.Instance;
        // Comparing with the stored player catches the first run, when player is still null, and
        // any later run whose player object was replaced.
        bool newRun = p != null && p != player;
        if (newRun)
        {
            player = p;
            McAchievements.HideSummary();
            McAchievements.NewRun();
            inventory.Clear();
            DrawInventory();
        }
        // A new run is a new zone too, even when its stage number is the last run's.
        if (newRun || McTerrain.Zone != zone) { zone = McTerrain.Zone; McStations.Reset(); }

        McStations.Tick(this);
        Fx.Tick();
        McAchievements.TickUi();
        // While the panel is open, E only closes it and never reaches the stations, so one press
        // cannot both close the panel and open it again.
        if (trade.IsOpen)
        {
            trade.Tick();
            if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Escape)) trade.Close();
        }
        else if (Input.GetKeyDown(KeyCode.E)) McStations.TryUse(this, trade);
        // A toast hides the station prompt for 3 s of unscaled time, so a slowed or paused game
        // still clears it on time.
        hudLine.text = Time.unscaledTime < toastUntil ? toast : McStations.Prompt();
    }

    public void Toast(string text)
    {
        toast = text;
        toastUntil = Time.unscaledTime + 3f;
    }

    public void GrantLevel() => MyPlayer.Instance.inventory.playerXp.LevelUp();

    public void ShowDeathSummary() =>
        McAchievements.ShowSummary(GameManager.Instance.kills, MyPlayer.Instance.inventory.playerXp.level, McTerrain.Zone);

    private bool Give(ItemDef item, int count)
    {
        inventory[item] = inventory.GetValueOrDefault(item) + count;
        // Always succeeds; the count adds to what is already held, starting from 0 for a new item.
        return true;
    }

    private void DrawInventory() => invLine.text = string.Join("  ", inventory.Select(kv => kv.Value + " x " + kv.Key.name));
}
