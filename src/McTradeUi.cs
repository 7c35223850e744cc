/*
 * A villager trade panel shows up to four offers while the game is paused and lets the player buy
 * them with gold by clicking. The caller supplies give, which tries to hand an item and count to
 * the player and reports success, and onChanged, which runs on close. Open builds the canvas on
 * first use, stores the offers, freezes time and saves the cursor state. Tick must then run each
 * frame to redraw rows, track the mouse and handle purchases. Close restores time and cursor, and
 * Destroy removes the canvas.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using UnityEngine;
using UnityEngine.UI;

namespace MegabonkSteve
{
    // Villager trade panel.
    internal class McTradeUi
    {
        public bool IsOpen { get; private set; }

        /// <summary>
        /// A false return from give makes Tick refund the price it already took.
        /// </summary>
        private readonly Func<ItemDef, int, bool> give;
        private readonly Action onChanged;
        private GameObject canvasGo;
        private CanvasScaler scaler;
        private RectTransform panel;
        private Font font;
        private Text goldText;
        /// <summary>
        /// Each array holds one slot per row, so offers past the fourth are never shown.
        /// </summary>
        private readonly RawImage[] rowBg = new RawImage[4];
        private readonly RawImage[] icons = new RawImage[4];
        private readonly Text[] names = new Text[4];
        private readonly Text[] prices = new Text[4];
        private List<McStations.Offer> offers;
        private float savedTimeScale = 1f;
        private CursorLockMode savedLock;
        private bool savedVisible;
        /// <summary>
        /// Panel size in units before the scaler multiplies it. Tick's mouse hit test uses the same
        /// values.
        /// </summary>
        private const float W = 176f, H = 126f;

        public McTradeUi(Action onChanged, Func<ItemDef, int, bool> give)
        {
            this.onChanged = onChanged;
            this.give = give;
        }

        /// <summary>
        /// Converts each managed Type into an Il2CppSystem.Type array, which the interop GameObject
        /// constructor needs in order to add the components.
        /// </summary>
        private static GameObject NewUi(string name, params Type[] comps)
        {
            var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type>(comps.Length);
            for (int i = 0; i < comps.Length; i++) arr[i] = Il2CppInterop.Runtime.Il2CppType.From(comps[i]);
            return new GameObject(name, arr);
        }

        /// <summary>
        /// The text is anchored to the panel's top-left with a left-middle pivot, so pos.y is a
        /// negative offset down to the text's vertical centre. Overflow on both axes keeps labels
        /// from being clipped by their small boxes.
        /// </summary>
        private Text MakeText(RectTransform parent, int size, TextAnchor anchor, Vector2 sz, Vector2 pos)
        {
            var go = NewUi("t", typeof(RectTransform), typeof(Text), typeof(Shadow));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = pos; rt.sizeDelta = sz;
            var t = go.GetComponent<Text>();
            // Only the font assignment is guarded by the null check. Size and alignment are always
            // applied.
            if (font != null) t.font = font; t.fontSize = size; t.alignment = anchor;
            t.color = Color.white; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            var sh = go.GetComponent<Shadow>(); sh.effectColor = new Color(0.1f, 0.1f, 0.1f, 1f);
            sh.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        /// <summary>
        /// Draws a solid rectangle from the white texture tinted c. Here y is measured downward
        /// from the panel's top edge, so y = 20 sits 20 units below the top.
        /// </summary>
        private RawImage Box(RectTransform parent, float x, float y, float w, float h, Color c)
        {
            var go = NewUi("box", typeof(RectTransform), typeof(RawImage));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            var ri = go.GetComponent<RawImage>();
            ri.texture = Texture2D.whiteTexture; ri.color = c; ri.raycastTarget = false;
            return ri;
        }

        private void Build()
        {
            canvasGo = new GameObject("MC_TRADE_UI");
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The canvas is built once and kept across scene loads, drawn as a screen overlay
            // above lower sorting orders.
            canvas.sortingOrder = 6060;
            scaler = canvasGo.AddComponent<CanvasScaler>();
            // The scale factor is set each frame in Tick from the screen height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // The built-in legacy font is tried first, then an OS font. If both fail, the text
            // keeps its default font.
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (font == null) { try { font = Font.CreateDynamicFontFromOSFont("Consolas", 16); } catch { } }

            var pgo = NewUi("panel", typeof(RectTransform));
            panel = pgo.GetComponent<RectTransform>();
            panel.SetParent(canvasGo.transform, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero; panel.sizeDelta = new Vector2(W, H);
            // Later boxes cover earlier ones, which leaves black, dark gray and white edges around
            // a light gray face inset by 2 units.
            Box(panel, -1f, 1f, W + 2f, H + 2f, Color.black);
            Box(panel, 0f, 0f, W, H, new Color(0.333f, 0.333f, 0.333f, 1f));
            Box(panel, 0f, 0f, W - 2f, H - 2f, Color.white);
            Box(panel, 2f, 2f, W - 4f, H - 4f, new Color(0.776f, 0.776f, 0.776f, 1f));

            var title = MakeText(panel, 8, TextAnchor.MiddleLeft,
                new Vector2(100f, 10f), new Vector2(8f, -10f));
            title.text = "Villager";
            title.color = new Color(0.25f, 0.25f, 0.25f, 1f);
            var tsh = title.GetComponent<Shadow>();
            tsh.effectColor = new Color(1f, 1f, 1f, 0.6f);
            tsh.effectDistance = new Vector2(0.6f, -0.6f);

            goldText = MakeText(panel, 8, TextAnchor.MiddleRight,
                new Vector2(70f, 10f), new Vector2(W - 8f - 70f, -10f));
            goldText.color = new Color(0.25f, 0.25f, 0.25f, 1f);
            var gsh = goldText.GetComponent<Shadow>();
            gsh.effectColor = new Color(1f, 1f, 1f, 0.6f);
            gsh.effectDistance = new Vector2(0.6f, -0.6f);

            for (int i = 0; i < 4; i++)
            {
                // Rows are 25 units apart starting 20 below the top. Row 3 starts at 95 and, at 23
                // units tall, ends at 118, inside the 126-unit panel.
                float ry = 20f + i * (21f + 4f);
                Box(panel, 6f, ry, W - 12f, 23f, Color.white);
                Box(panel, 6f, ry, W - 13f, 22f, new Color(0.216f, 0.216f, 0.216f, 1f));
                // Only the innermost box is kept, so Tick can recolor it for hover and sold
                // states.
                rowBg[i] = Box(panel, 7f, ry + 1f, W - 14f, 21f, new Color(0.545f, 0.545f, 0.545f, 1f));
                var ig = NewUi("icon", typeof(RectTransform), typeof(RawImage));
                var irt = ig.GetComponent<RectTransform>();
                irt.SetParent(panel, false);
                irt.anchorMin = irt.anchorMax = new Vector2(0, 1); irt.pivot = new Vector2(0, 1);
                // A 16-unit icon placed 3.5 units down leaves 3.5 below it, which centres it in
                // the 23-unit row.
                irt.anchoredPosition = new Vector2(10f, -(ry + 3.5f));
                irt.sizeDelta = new Vector2(16f, 16f);
                icons[i] = ig.GetComponent<RawImage>();
                icons[i].raycastTarget = false;
                // Name and price centres sit at ry + 11.5, the middle of the row.
                names[i] = MakeText(panel, 7, TextAnchor.MiddleLeft,
                    new Vector2(W - 44f - 34f, 10f), new Vector2(30f, -(ry + 11.5f)));
                prices[i] = MakeText(panel, 8, TextAnchor.MiddleRight,
                    new Vector2(36f, 10f), new Vector2(W - 12f - 36f, -(ry + 11.5f)));
            }
            // The panel stays hidden until Open.
            canvasGo.SetActive(false);
        }

        public void Open(List<McStations.Offer> o)
        {
            // Calls made while already open or with a null list are ignored. The list is kept by
            // reference, not copied.
            if (IsOpen || o == null) return;
            if (canvasGo == null) Build();
            offers = o;
            IsOpen = true;
            savedTimeScale = Time.timeScale;
            savedLock = Cursor.lockState;
            savedVisible = Cursor.visible;
            // A time scale of zero pauses gameplay while the panel is shown.
            Time.timeScale = 0f;
            canvasGo.SetActive(true);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            // A saved scale of zero or less becomes 1, so closing never leaves the game frozen.
            Time.timeScale = savedTimeScale <= 0f ? 1f : savedTimeScale;
            Cursor.lockState = savedLock;
            Cursor.visible = savedVisible;
            canvasGo.SetActive(false);
            // This runs after every close, whether or not anything was bought.
            onChanged();
        }

        public void Tick()
        {
            if (!IsOpen || offers == null) return;
            // The cursor is unlocked and shown on every tick while open, not just once in Open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Screen height over 360 is rounded with a minimum of 2. At 1080 pixels k = 3, so the
            // 176 × 126 panel covers 528 × 378 pixels.
            float k = Mathf.Max(2f, Mathf.Round(Screen.height / 360f));
            scaler.scaleFactor = k;
            Vector2 mp = Input.mousePosition;
            // Mouse pixels (origin bottom-left) become panel units with the origin at the panel's
            // top-left and y growing downward, matching Box coordinates. The centred panel's left
            // edge is at Screen.width/2 − 88k.
            float px = (mp.x - (Screen.width / 2f - (W / 2f) * k)) / k;
            float py = (Screen.height / 2f + (H / 2f) * k - mp.y) / k;
            int gold = 0;
            var pl = MyPlayer.Instance;
            // Gold stays 0 when the player or inventory cannot be read, so every positive price
            // shows as unaffordable.
            try { gold = pl.inventory.goldInt; } catch { }
            goldText.text = gold + " gold";
            for (int i = 0; i < 4; i++)
            {
                bool has = i < offers.Count;
                // Rows past the offer count are hidden.
                rowBg[i].enabled = icons[i].enabled = names[i].enabled = prices[i].enabled = has;
                if (!has) continue;
                var o = offers[i];
                // The 25-unit step must match the row layout in Build.
                float ry = 20f + i * 25f;
                // The hover area spans the full row width from 6 to W − 6 and the row's 23-unit
                // height.
                bool hover = px >= 6f && px <= W - 6f && py >= ry && py <= ry + 23f;
                bool can = gold >= o.price;
                rowBg[i].color = o.sold ? new Color(0.42f, 0.42f, 0.42f, 1f)
                    : hover ? new Color(0.67f, 0.67f, 0.67f, 1f)
                    : new Color(0.545f, 0.545f, 0.545f, 1f);
                icons[i].texture = o.item.icon;
                icons[i].enabled = o.item.icon != null;
                names[i].text = (o.count > 1 ? o.count + " x " : "") + o.item.name;
                prices[i].text = o.sold ? "SOLD" : o.price.ToString();
                prices[i].color = o.sold ? Color.gray : can ? new Color(0.6f, 1f, 0.5f, 1f) : new Color(1f, 0.45f, 0.4f, 1f);
                // Gold is taken first, then give is tried, and the gold is returned if give fails.
                // A sold row ignores clicks.
                if (hover && Input.GetMouseButtonDown(0) && !o.sold)
                {
                    // Without enough gold, a locked sound plays and nothing is charged.
                    if (!can) { McSound.Play("block.chest.locked", 0.8f, 1f); continue; }
                    try { pl.inventory.ChangeGold(-o.price); } catch { }
                    if (give(o.item, o.count))
                    {
                        o.sold = true;
                        // Each successful purchase bumps the shared counter and awards the trade
                        // achievement.
                        McStations.Buys++;
                        McSound.Play("entity.experience_orb.pickup", 0.8f, 1.2f);
                        McAchievements.Award("trade");
                    }
                    else
                    {
                        try { pl.inventory.ChangeGold(o.price); } catch { }
                    }
                }
            }
        }

        public void Destroy()
        {
            // Close is not called here, so if the panel is open the time scale and cursor stay as
            // they are.
            if (canvasGo != null) UnityEngine.Object.Destroy(canvasGo);
        }
    }
}
