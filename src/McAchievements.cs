/*
 * Keeps a fixed table of advancements and per-run counters, and shows them as queued toasts that
 * slide in from the top-right and as a run-summary panel on death. Earned ids are saved to a text
 * file so they last across runs and restarts. Award looks up a definition, bumps counters and
 * records the id for the current run; only the first-ever earn saves the file and queues a toast.
 * Tip queues a toast directly. TickUi must run every frame: it closes the summary panel when due
 * and steps the toast animation, which builds its canvas on first use and shows one queued toast
 * at a time. NewRun resets per-run state, and two Harmony patches count chest interactions and
 * trigger the death summary through MinecraftMode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkSteve
{
    /// <summary>Minecraft advancements: toast notification + a run summary on death.
    /// Earned achievements are saved to a file; run statistics reset with each run.</summary>
    internal static class McAchievements
    {
        /// <summary>
        /// Static data for one advancement; icon is a path handed to McAssets.Tex for both the
        /// toast image and nothing else.
        /// </summary>
        private class Def { public string id, title, text, icon; }

        /// <summary>
        /// Only ids in this table are accepted by Award, and unknown ids are ignored; TitleOf shows
        /// an unknown id as-is.
        /// </summary>
        private static readonly Def[] defs = new Def[]
        {
            new Def { id = "enchant", title = "Enchanter", text = "Use an enchanting table.", icon = "item/enchanted_book" },
            new Def { id = "trade", title = "What a Deal!", text = "Trade with a villager.", icon = "item/emerald" },
            new Def { id = "mace", title = "Smash!", text = "Land a mace smash from a fall.", icon = "item/mace" },
            new Def { id = "totem", title = "Postmortal", text = "Cheat death with a Totem of Undying.", icon = "item/totem_of_undying" },
            new Def { id = "kills100", title = "Monster Hunter", text = "Defeat 100 enemies in a run.", icon = "item/iron_sword" },
            new Def { id = "diamond", title = "Cover Me With Diamonds", text = "Wear a piece of diamond or netherite armor.", icon = "item/diamond_chestplate" },
            new Def { id = "elytra", title = "Sky's the Limit", text = "Glide with the elytra.", icon = "item/elytra" },
            new Def { id = "boss", title = "Boss Slayer", text = "Defeat a boss.", icon = "item/nether_star" },
            new Def { id = "zone2", title = "We Need to Go Deeper", text = "Enter the Nether.", icon = "block/netherrack" },
            new Def { id = "zone3", title = "The End?", text = "Enter the End.", icon = "item/ender_eye" },
        };

        /// <summary>
        /// Ids earned in any run, filled from the file on the first Award and rewritten in full
        /// after each new earn.
        /// </summary>
        private static readonly HashSet<string> done = new HashSet<string>();
        private static bool loaded;
        /// <summary>
        /// Compared against Time.time in the summary, so it shares that clock.
        /// </summary>
        public static float runStart;
        /// <summary>
        /// Raised by Patch_CountChest on every chest interaction and zeroed by NewRun.
        /// </summary>
        public static int chestsOpened;
        public static int tablesUsed;
        public static int trades;

        // Achievements are PERMANENT: persists across runs and restarts.
        private static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "MegabonkSteve_achievements.txt");

        /// <summary>
        /// Reads the file at most once per session; entries are trimmed and blank lines skipped,
        /// and the set collapses duplicate lines.
        /// </summary>
        private static void Load()
        {
            if (loaded) return;
            // The flag is set before the read, so a failing read is not retried and done keeps
            // whatever was added before the exception.
            loaded = true;
            try
            {
                if (File.Exists(FilePath))
                    foreach (string s in File.ReadAllLines(FilePath))
                        if (s.Trim().Length > 0) done.Add(s.Trim());
            }
            catch { }
        }

        /// <summary>
        /// Writes one id per line; a failed write is ignored, so the id still counts in memory for
        /// this session.
        /// </summary>
        private static void Save()
        {
            try { File.WriteAllLines(FilePath, done); } catch { }
        }

        /// <summary>
        /// Ids earned in the current run, in award order, including ones already earned earlier;
        /// the summary lists them in this order.
        /// </summary>
        public static readonly List<string> thisRun = new List<string>();

        /// <summary>
        /// Also zeroes McStations.Buys, so a new run resets that counter too.
        /// </summary>
        public static void NewRun()
        {
            // Earned achievements persist; the per-run list and stats reset.
            thisRun.Clear();
            runStart = Time.time;
            chestsOpened = tablesUsed = trades = 0;
            McStations.Buys = 0;
        }

        /// <summary>
        /// Counters are raised before the duplicate check, so three trade awards give trades = 3
        /// while the achievement is added to thisRun once and toasted at most once ever.
        /// </summary>
        public static void Award(string id)
        {
            Load();
            Def d = null;
            foreach (Def x in defs) if (x.id == id) { d = x; break; }
            if (d == null) return;
            if (id == "enchant") tablesUsed++;
            if (id == "trade") trades++;
            if (thisRun.Contains(id)) return;
            thisRun.Add(id);
            // Already earned in an earlier run: it shows in this run's summary but is not saved
            // again or toasted.
            if (done.Contains(id)) return; // permanent: already earned, no re-toast
            done.Add(id);
            // Saved before the mode check, so an earn outside Minecraft mode persists but never
            // gets a toast.
            Save();
            if (MinecraftMode.Instance == null) return; // not in Minecraft mode
            // ShowToast only queues; nothing is drawn until TickToast picks it up.
            try { ShowToast(McAssets.Tex(d.icon), "Advancement Made!", d.title, false); } catch { }
            Plugin.Logger.LogInfo("Achievement: " + d.title);
        }

        // ----- toast (top-right slide) -----
        private class Toast { public Texture icon; public string title; public string name; public bool big; }
        /// <summary>
        /// Waiting toasts in arrival order; TickToast takes the next one only after the current one
        /// has finished.
        /// </summary>
        private static readonly Queue<Toast> pending = new Queue<Toast>();

        private static void ShowToast(Texture icon, string title, string name, bool big)
        {
            pending.Enqueue(new Toast { icon = icon, title = title, name = name, big = big });
        }

        /// <summary>
        /// Sizes are in canvas units before scaling, times in unscaled seconds; each toast lasts
        /// 0.45 + 5 + 0.45 = 5.9 s, and it slides by exactly its width.
        /// </summary>
        private const float ToastW = 160f, ToastH = 32f, SlideTime = 0.45f, HoldTime = 5f;
        private static GameObject toastGo;
        private static CanvasScaler toastScaler;
        private static RectTransform toastRt;
        private static RawImage toastIcon;
        private static Text toastTitle, toastName;
        private static Toast showing;
        private static float showStart;

        /// <summary>
        /// Anchored to the parent's top-left; y is given as a positive distance down and negated,
        /// and text may run past its 125-unit box.
        /// </summary>
        private static Text ToastText(RectTransform parent, Font font, float x, float y, int size, Color c)
        {
            GameObject go = NewUi("t", typeof(RectTransform), typeof(Text), typeof(Shadow));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(125f, 10f);
            Text t = go.GetComponent<Text>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleLeft;
            t.color = c;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            Shadow sh = go.GetComponent<Shadow>();
            sh.effectColor = new Color(0.12f, 0.12f, 0.12f, 1f);
            sh.effectDistance = new Vector2(0.7f, -0.7f);
            return t;
        }

        /// <summary>
        /// The canvas survives scene loads and sorts at 7100, above the summary's 7000, so a toast
        /// draws on top of it.
        /// </summary>
        private static void BuildToast()
        {
            toastGo = new GameObject("MC_TOAST");
            UnityEngine.Object.DontDestroyOnLoad(toastGo);
            Canvas tc = toastGo.AddComponent<Canvas>();
            tc.renderMode = RenderMode.ScreenSpaceOverlay;
            tc.sortingOrder = 7100;
            toastScaler = toastGo.AddComponent<CanvasScaler>();
            toastScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            Font f = null;
            try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            // Falls back to an OS font; if both lookups fail, the texts keep their default font.
            if (f == null) { try { f = Font.CreateDynamicFontFromOSFont("Consolas", 16); } catch { } }

            GameObject bg = NewUi("bg", typeof(RectTransform), typeof(RawImage));
            toastRt = bg.GetComponent<RectTransform>();
            toastRt.SetParent(toastGo.transform, false);
            // Anchor and pivot at the top-right corner mean a positive anchoredPosition.x pushes
            // the panel off the right edge.
            toastRt.anchorMin = toastRt.anchorMax = new Vector2(1f, 1f);
            toastRt.pivot = new Vector2(1f, 1f);
            toastRt.sizeDelta = new Vector2(ToastW, ToastH);
            RawImage bgi = bg.GetComponent<RawImage>();
            bgi.raycastTarget = false;
            Texture2D panel = McAssets.Tex("gui/sprites/toast/advancement");
            if (panel != null)
            {
                bgi.texture = panel;
                bgi.color = Color.white;
            }
            else
            {
                // No panel texture: the white texture tinted to a dark translucent brown stands
                // in.
                bgi.texture = Texture2D.whiteTexture;
                bgi.color = new Color(0.20f, 0.18f, 0.16f, 0.95f);
            }

            GameObject ic = NewUi("icon", typeof(RectTransform), typeof(RawImage));
            RectTransform icr = ic.GetComponent<RectTransform>();
            icr.SetParent(toastRt, false);
            icr.anchorMin = icr.anchorMax = new Vector2(0f, 1f);
            icr.pivot = new Vector2(0f, 1f);
            icr.anchoredPosition = new Vector2(8f, -8f);
            icr.sizeDelta = new Vector2(16f, 16f);
            toastIcon = ic.GetComponent<RawImage>();
            toastIcon.raycastTarget = false;

            toastTitle = ToastText(toastRt, f, 30f, 9f, 8, new Color(1f, 1f, 0f, 1f));
            toastName = ToastText(toastRt, f, 30f, 21f, 8, Color.white);
            // Kept hidden until TickToast shows the first toast.
            toastGo.SetActive(false);
        }

        /// <summary>
        /// Two states: with no toast showing it dequeues the next one or hides the canvas; with one
        /// showing it updates the slide position.
        /// </summary>
        private static void TickToast()
        {
            if (showing == null)
            {
                if (pending.Count == 0)
                {
                    if (toastGo != null && toastGo.activeSelf) toastGo.SetActive(false);
                    return;
                }
                // Built lazily here, so no UI exists until the first toast is queued.
                if (toastGo == null) BuildToast();
                showing = pending.Dequeue();
                // Unscaled time keeps the animation running when the game's time scale is zero.
                showStart = Time.unscaledTime;
                toastIcon.texture = showing.icon;
                toastIcon.enabled = showing.icon != null;
                toastTitle.text = showing.title;
                // Tips (big) get a magenta title, advancements a yellow one.
                toastTitle.color = showing.big ? new Color(1f, 0.33f, 1f, 1f) : new Color(1f, 1f, 0f, 1f);
                toastName.text = showing.name;
                toastGo.SetActive(true);
                McSound.Play("ui.toast.challenge_complete");
            }

            // Pixel-perfect: an integer scale factor on top of the 360p reference
            // keeps every text line on integer coordinates.
            float s = Mathf.Max(2f, Mathf.Round(Screen.height / 360f));
            // Recomputed every frame to follow resolution changes: 1080 px gives 3, 600 px rounds
            // 1.67 to 2, and 480 px rounds to 1, which the floor lifts to 2.
            toastScaler.scaleFactor = s;
            float t = Time.unscaledTime - showStart;
            float x;
            // Slide in from x = 160 at t = 0 to 80 at 0.225 s and 0 at 0.45 s, hold until 5.45 s,
            // slide back out to 160 at 5.9 s; then showing is cleared and the next tick takes the
            // next toast or hides the canvas.
            if (t < SlideTime) x = ToastW * (1f - t / SlideTime);
            else if (t < SlideTime + HoldTime) x = 0f;
            else if (t < SlideTime + HoldTime + SlideTime) x = ToastW * ((t - SlideTime - HoldTime) / SlideTime);
            else { showing = null; return; }
            toastRt.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>
        /// Always queued, whatever the mode, and not recorded as an achievement.
        /// </summary>
        public static void Tip(string title, string text, string icon)
        {
            ShowToast(McAssets.Tex(icon), title, text, true);
        }

        /// <summary>
        /// The per-frame entry point for both the summary timeout and the toast animation.
        /// </summary>
        public static void TickUi()
        {
            TickSummary();
            TickToast();
        }

        // ----- run summary on death -----
        private static GameObject canvasGo;
        /// <summary>
        /// Unscaled time after which TickSummary closes the summary; set 10 s after shownAt.
        /// </summary>
        private static float hideAt;
        private static float shownAt;

        /// <summary>
        /// Builds a fresh panel each call, destroying any previous one first, and leaves it for
        /// TickSummary or HideSummary to remove.
        /// </summary>
        public static void ShowSummary(int kills, int level, int zone)
        {
            try
            {
                if (canvasGo != null) UnityEngine.Object.Destroy(canvasGo);
                canvasGo = new GameObject("MC_SUMMARY");
                UnityEngine.Object.DontDestroyOnLoad(canvasGo);
                Canvas c = canvasGo.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 7000;
                CanvasScaler sc = canvasGo.AddComponent<CanvasScaler>();
                sc.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                sc.scaleFactor = Mathf.Max(2f, Mathf.Round(Screen.height / 360f));
                Font font = null;
                try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
                if (font == null) { try { font = Font.CreateDynamicFontFromOSFont("Consolas", 16); } catch { } }

                // Eight fixed lines plus one per achievement; with 3 achievements that is 11 lines
                // and a height of 22 + 121 = 143 units, an estimate since Line actually steps 13
                // units for the header and 11 for the rest.
                int lines = 8 + thisRun.Count;
                float w = 150f, height = 22f + lines * 11f;
                GameObject bg = NewUi("bg", typeof(RectTransform), typeof(RawImage));
                RectTransform brt = bg.GetComponent<RectTransform>();
                brt.SetParent(canvasGo.transform, false);
                // Anchored at the left-middle of the screen, inset 8 units.
                brt.anchorMin = brt.anchorMax = new Vector2(0f, 0.5f);
                brt.pivot = new Vector2(0f, 0.5f);
                brt.anchoredPosition = new Vector2(8f, 0f);
                brt.sizeDelta = new Vector2(w, height);
                RawImage bgi = bg.GetComponent<RawImage>();
                bgi.texture = Texture2D.whiteTexture;
                bgi.color = new Color(0.05f, 0.04f, 0.03f, 0.88f);
                bgi.raycastTarget = false;

                float y = -8f;
                Line(brt, font, "YOUR RUN", ref y, new Color(1f, 0.85f, 0.3f, 1f), 9);
                // Whole seconds since runStart, clamped at 0; 125 s prints as "2:05".
                int sec = Mathf.Max(0, Mathf.RoundToInt(Time.time - runStart));
                // Zone 0 is Overworld, 1 Nether, 2 or more End, and negatives also read Overworld;
                // the number shown is one-based.
                string zoneName = zone == 1 ? "Nether" : (zone >= 2 ? "End" : "Overworld");
                Line(brt, font, "Zone reached: " + (zone + 1) + " (" + zoneName + ")", ref y, Color.white, 7);
                Line(brt, font, "Time survived: " + (sec / 60) + ":" + (sec % 60).ToString("00"), ref y, Color.white, 7);
                Line(brt, font, "Level: " + level, ref y, Color.white, 7);
                Line(brt, font, "Enemies defeated: " + kills, ref y, Color.white, 7);
                Line(brt, font, "Chests opened: " + chestsOpened, ref y, Color.white, 7);
                Line(brt, font, "Enchantments: " + tablesUsed + "   Trades: " + trades, ref y, Color.white, 7);
                Line(brt, font, thisRun.Count > 0 ? "Achievements:" : "No achievements this run",
                    ref y, new Color(0.7f, 0.9f, 0.7f, 1f), 7);
                foreach (string a in thisRun)
                    Line(brt, font, "  - " + TitleOf(a), ref y, new Color(1f, 0.9f, 0.6f, 1f), 7);

                // Unscaled, so both the 10 s timeout and the 0.8 s click delay run while the game
                // is paused.
                shownAt = Time.unscaledTime;
                hideAt = shownAt + 10f;
            }
            catch (Exception e) { Plugin.Logger.LogWarning("summary: " + e.Message); }
        }

        /// <summary>
        /// Linear search over defs; an id not in the table is returned unchanged.
        /// </summary>
        public static string TitleOf(string id)
        {
            foreach (Def d in defs) if (d.id == id) return d.title;
            return id;
        }

        /// <summary>
        /// Places one line at the current y and moves y down by size + 4, so 13 units for size 9
        /// and 11 for size 7.
        /// </summary>
        private static void Line(RectTransform parent, Font font, string s, ref float y, Color c, int size)
        {
            GameObject go = NewUi("t", typeof(RectTransform), typeof(Text), typeof(Shadow));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(8f, y);
            rt.sizeDelta = new Vector2(140f, 10f);
            Text t = go.GetComponent<Text>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleLeft;
            t.color = c;
            t.raycastTarget = false;
            t.text = s;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            Shadow sh = go.GetComponent<Shadow>();
            sh.effectColor = Color.black;
            sh.effectDistance = new Vector2(1f, -1f);
            y -= (size + 4f);
        }

        /// <summary>
        /// Turns managed types into an Il2Cpp type array for the GameObject constructor that takes
        /// component types, so the object is created with those components attached.
        /// </summary>
        internal static GameObject NewUi(string name, params Type[] comps)
        {
            Il2CppReferenceArray<Il2CppSystem.Type> arr = new Il2CppReferenceArray<Il2CppSystem.Type>(comps.Length);
            for (int i = 0; i < comps.Length; i++) arr[i] = Il2CppType.From(comps[i]);
            return new GameObject(name, arr);
        }

        /// <summary>
        /// Closes on a left or right click after the first 0.8 s, or on the 10 s timeout; clicks
        /// earlier than 0.8 s are ignored.
        /// </summary>
        public static void TickSummary()
        {
            if (canvasGo == null) return;
            if ((Time.unscaledTime > shownAt + 0.8f &&
                 (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))) ||
                Time.unscaledTime > hideAt)
            {
                UnityEngine.Object.Destroy(canvasGo);
                canvasGo = null;
            }
        }

        /// <summary>
        /// Closes the panel at once, with no delay; calling it with no panel open does nothing.
        /// </summary>
        public static void HideSummary()
        {
            if (canvasGo != null) { UnityEngine.Object.Destroy(canvasGo); canvasGo = null; }
        }
    }

    /// <summary>
    /// Prefix runs before PlayerDied itself; errors are swallowed so the original method still
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.PlayerDied))]
    internal static class Patch_ShowSummary
    {
        private static void Prefix()
        {
            try
            {
                MinecraftMode mc = MinecraftMode.Instance;
                if (mc != null) mc.ShowDeathSummary();
            }
            catch { }
        }
    }

    /// <summary>
    /// Counts every Interact call in any mode; the count is reset only by NewRun.
    /// </summary>
    [HarmonyPatch(typeof(InteractableChest), nameof(InteractableChest.Interact))]
    internal static class Patch_CountChest
    {
        private static void Postfix() => McAchievements.chestsOpened++;
    }
}
