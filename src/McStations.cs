/*
 * Places two enchanting tables and two villagers on walkable ground 30 to 80 units from the player
 * a few seconds after each Reset, then animates them and answers the player's use key. Tick runs
 * every frame: it does the delayed placement once, turns the table books and faces villagers
 * toward the player. Prompt and TryUse both go through Nearest, so the text shown and the station
 * used are always the same one. Reset must run for each zone; before the first Reset, placeAt is
 * zero, so the first Tick with a player places at once. Buys is shared by every offer of every
 * villager.
 */
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MegabonkSteve;

// Two kinds of station, placed on the ground some way from the player.
//   - Enchanting table: the block model with the enchanting-table book turning and bobbing
//     above it. Using it grants a free level, then it recharges.
//   - Villager: a villager model built from the villager textures with a random profession.
//     It offers a totem, golden apples and a few random items, priced by zone.
internal static class McStations
{
    #region data

    /// <summary>
    /// One line of a villager's stock. raw is the zone-scaled base price; sold is held per offer
    /// and starts false.
    /// </summary>
    public class Offer
    {
        public ItemDef item;
        public int count;
        public int raw;
        public bool sold;
        /// <summary>
        /// Each counted purchase raises every price by ten percent, compounded and never below 1:
        /// raw 70 with Buys 3 gives 70 × 1.331 = 93.17, shown as 93.
        /// </summary>
        public int price => Mathf.Max(1, Mathf.RoundToInt(raw * Mathf.Pow(1.1f, Buys)));
    }

    /// <summary>
    /// readyAt starts at zero, so a new table is usable at once. nextFx only spaces out the ready
    /// effect.
    /// </summary>
    private class Table
    {
        public GameObject go;
        public Vector3 pos;
        public Transform book;
        public float readyAt;
        public float nextFx;
    }

    /// <summary>
    /// The offers are fixed when the villager is built and are handed to the trade screen as this
    /// same list. Tick turns the whole go, not head.
    /// </summary>
    private class Villager
    {
        public GameObject go;
        public Transform head;
        public Vector3 pos;
        public List<Offer> offers = new();
    }

    /// <summary>
    /// Only the current zone's stations. The loops skip entries whose GameObject was destroyed, so
    /// a stale entry does no harm until Reset clears it.
    /// </summary>
    private static readonly List<Table> tables = new();
    private static readonly List<Villager> villagers = new();

    /// <summary>
    /// Static and shared by all villagers. Reset does not clear it, and this class only reads it.
    /// </summary>
    public static int Buys;
    /// <summary>
    /// Seconds. Prompt shows the full cooldown as 3:30.
    /// </summary>
    public const float TableCooldown = 210f;

    private const int TablesPerZone = 2;
    private const int VillagersPerZone = 2;

    #endregion

    #region placement

    /// <summary>
    /// Clears the zone's stations and schedules the next placement 8 seconds later. villagerTex and
    /// mapIconLogged are kept, so later villagers keep the same skin and the map icon is logged
    /// only once.
    /// </summary>
    public static void Reset()
    {
        foreach (var t in tables) if (t.go != null) Object.Destroy(t.go);
        foreach (var v in villagers) if (v.go != null) Object.Destroy(v.go);
        tables.Clear();
        villagers.Clear();
        placed = false;
        placeAt = Time.time + 8f;
    }

    private static bool placed;
    private static float placeAt;
    static bool mapIconLogged;
    static Texture2D villagerTex;



    /// Places the stations a few seconds after a reset, then keeps the tables' books turning,
    /// shows glyphs over tables that are ready and turns villagers toward the player.
    public static void Tick(MinecraftMode m)
    {
        var pl = MyPlayer.Instance;
        if (pl == null) return;
        // placed is set before Place runs, so a Place that throws is logged once and not retried
        // every frame.
        if (!placed && Time.time >= placeAt)
        {
            placed = true;
            try { Place(pl); }
            catch (System.Exception e) { Plugin.Logger.LogWarning("stations: " + e); }
        }

        foreach (var t in tables)
        {
            if (t.go == null) continue;
            if (t.book != null)
            {
                float now = Time.time;
                // This overrides the book height set in BuildTable: it bobs 0.12 either side of
                // 2.375, about half a unit above the 1.875 lid.
                t.book.localPosition = new Vector3(0f, 2.375f + Mathf.Sin(now * 2f) * 0.12f, 0f);
                // The tilt of 84 ± 8 degrees is applied inside a yaw of 35 degrees per second, so
                // the open book spins around the vertical axis while rocking.
                t.book.localRotation = Quaternion.Euler(0f, now * 35f, 0f) * Quaternion.Euler(84f + Mathf.Sin(now * 1.3f) * 8f, 0f, 0f);
            }
            // Ready tables within 90 units (compared as squares) get one effect every 0.45
            // seconds, scattered up to 1.2 units sideways and 2.4 to 3.2 units up.
            if (Time.time >= t.readyAt && Time.time >= t.nextFx && (t.pos - pl.transform.position).sqrMagnitude < 90f * 90f)
            {
                t.nextFx = Time.time + 0.45f;
                Fx.Swirl(t.pos + Vector3.up * (2.4f + Random.value * 0.8f) + new Vector3(Random.Range(-1.2f, 1.2f), 0f, Random.Range(-1.2f, 1.2f)), new Color(0.7f, 0.4f, 1f));
            }
        }
        foreach (var v in villagers)
        {
            if (v.go == null) continue;
            // The direction is flattened so villagers only yaw. It is skipped when the player
            // stands on them, because LookRotation of a near-zero vector is undefined, and beyond
            // 40 units. The slerp factor of 4 × deltaTime eases the turn.
            var to = pl.transform.position - v.pos; to.y = 0f;
            if (to.sqrMagnitude > 0.01f && to.sqrMagnitude < 40f * 40f)
                v.go.transform.rotation = Quaternion.Slerp(v.go.transform.rotation, Quaternion.LookRotation(to.normalized), Time.deltaTime * 4f);
        }
    }

    /// <summary>
    /// Gives a station a minimap marker by cloning the first MinimapIcon found under any chest. If
    /// no chest has one, the station gets no icon. Every exception is caught, and one shared flag
    /// limits the logging to one message in total.
    /// </summary>
    static void AddMapIcon(GameObject host, string iconTex)
    {
        try
        {
            // Copy the "MinimapIcon" marker from an existing chest (searching inactive children
            // too), then swap its quad texture for ours.
            Transform src = null;
            foreach (var c in Object.FindObjectsOfType<Assets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest>())
            {
                if (c == null) continue;
                foreach (var h in c.GetComponentsInChildren<Transform>(true))
                    if (h.name == "MinimapIcon") { src = h; break; }
                if (src != null) break;
            }
            if (src == null) { if (!mapIconLogged) { mapIconLogged = true; Plugin.Logger.LogInfo("Map icon: no MinimapIcon child on any chest"); } return; }

            // The chest's local offset, rotation, scale and layer are copied so the icon sits on
            // the station as it does on the chest.
            var icon = Object.Instantiate(src.gameObject, host.transform);
            icon.transform.localPosition = src.localPosition;
            icon.transform.localRotation = src.localRotation;
            icon.transform.localScale = src.localScale;
            icon.layer = src.gameObject.layer;
            // The source may be inactive because inactive children were searched, so the clone is
            // switched on.
            icon.SetActive(true);

            // Re-skin the quad's material (via a fresh instance, since the material is shared).
            var tex = McAssets.Tex(iconTex);
            var mr = icon.GetComponent<MeshRenderer>();
            if (tex != null && mr != null && mr.sharedMaterial != null)
            {
                var mat = new Material(mr.sharedMaterial);
                // Every common main-texture property name is tried because the icon's shader is
                // not known here.
                foreach (var p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo" }) if (mat.HasProperty(p)) mat.SetTexture(p, tex);
                mat.mainTexture = tex;
                mr.sharedMaterial = Keep.It(mat);
            }
            if (!mapIconLogged) { mapIconLogged = true; Plugin.Logger.LogInfo("Map icon: copied from a chest, layer=" + icon.layer + " localPos=" + icon.transform.localPosition + " localScale=" + icon.transform.localScale + " shader=" + (mr != null && mr.sharedMaterial != null ? mr.sharedMaterial.shader.name : "?")); }
        }
        catch (System.Exception e) { if (!mapIconLogged) { mapIconLogged = true; Plugin.Logger.LogWarning("Map icon: " + e.Message); } }
    }

    /// <summary>
    /// Casts down from 120 units above the point over 400 units, so it finds ground from 120 above
    /// to 280 below. It uses the player's ground mask, or every layer when there is no movement
    /// component. On failure, pos is left as the input point.
    /// </summary>
    static bool Ground(MyPlayer pl, Vector3 around, out Vector3 pos)
    {
        pos = around;
        int mask = pl.playerMovement != null ? pl.playerMovement.whatIsGround : -1;
        if (!Physics.Raycast(around + Vector3.up * 120f, Vector3.down, out var h, 400f, mask, QueryTriggerInteraction.Ignore)) return false;
        // Roof overhangs are steep; only lay a station down on a floor you can walk.
        if (h.normal.y < 0.85f) return false;
        pos = h.point;
        return true;
    }

    /// <summary>
    /// Makes at most 40 random tries. Each try places at most one station, and tables are filled
    /// before villagers. A spot is refused if it is within 25 units of any placed station, so
    /// crowded or unwalkable surroundings can leave the zone with fewer stations.
    /// </summary>
    static void Place(MyPlayer pl)
    {
        var top = McAssets.Tex("block/enchanting_table_top");
        var side = McAssets.Tex("block/enchanting_table_side");
        var vil = VillagerTexture();
        for (int i = 0; i < 40 && (tables.Count < TablesPerZone || villagers.Count < VillagersPerZone); i++)
        {
            var ang = Random.value * Mathf.PI * 2f;
            var dist = Random.Range(30f, 80f);
            var around = pl.transform.position + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * dist;
            if (!Ground(pl, around, out var f)) continue;
            bool near = false;
            foreach (var t in tables) if ((t.pos - f).sqrMagnitude < 25f * 25f) near = true;
            foreach (var v in villagers) if ((v.pos - f).sqrMagnitude < 25f * 25f) near = true;
            if (near) continue;

            if (tables.Count < TablesPerZone && top != null && side != null)
            {
                var go = BuildTable(f, top, side, out var book);
                // continue keeps the same spot from also getting a villager.
                if (go != null) { tables.Add(new Table { go = go, pos = f, book = book }); AddMapIcon(go, "item/enchanted_book"); continue; }
            }
            // A villager is built here only when the tables are full, a table texture is missing
            // or BuildTable failed.
            if (villagers.Count < VillagersPerZone && vil != null)
            {
                var v = BuildVillager(f, vil);
                if (v != null) { villagers.Add(v); AddMapIcon(v.go, "item/emerald"); }
            }
        }
        Plugin.Logger.LogInfo("Stations placed: " + tables.Count + " enchanting tables, " + villagers.Count + " villagers");
    }

    // ---------- mesh parts

    static void Quad(Il2CppSystem.Collections.Generic.List<Vector3> v, Il2CppSystem.Collections.Generic.List<Vector2> uv, Il2CppSystem.Collections.Generic.List<int> tri,
        Vector3 a, Vector3 b, Vector3 c, Vector3 d, float v0, float v1)
    {
        // Double sided: each quad is added once per winding.
        for (int side = 0; side < 2; side++)
        {
            // Indices are offset from the vertex count, so quads can be appended to one list. The
            // second pass duplicates the four vertices with reversed winding, so the face shows
            // from both sides under back-face culling.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            // u runs 0 to 1 from a to b, and v runs from v0 on the a–b edge to v1 on the c–d edge.
            uv.Add(new Vector2(0f, v0)); uv.Add(new Vector2(1f, v0)); uv.Add(new Vector2(1f, v1)); uv.Add(new Vector2(0f, v1));
            if (side == 0) { tri.Add(i); tri.Add(i + 1); tri.Add(i + 2); tri.Add(i); tri.Add(i + 2); tri.Add(i + 3); }
            else { tri.Add(i); tri.Add(i + 2); tri.Add(i + 1); tri.Add(i); tri.Add(i + 3); tri.Add(i + 2); }
        }
    }

    internal static Mesh MakeMesh(Il2CppSystem.Collections.Generic.List<Vector3> v, Il2CppSystem.Collections.Generic.List<Vector2> uv, Il2CppSystem.Collections.Generic.List<int> tri)
    {
        var m = new Mesh();
        m.SetVertices(v);
        m.SetUVs(0, uv);
        m.SetTriangles(tri, 0);
        // Normals are recalculated after the triangles are set. The two windings use separate
        // vertices, so each side gets its own facing normal.
        m.RecalculateNormals();
        m.RecalculateBounds();
        return Keep.It(m);
    }

    /// The block model, 2.5 a block: a 16x12x16 box with side-texture walls and a lid that is
    /// the top texture; the walls show the lower three quarters of the side texture.
    static GameObject BuildTable(Vector3 pos, Texture2D top, Texture2D side, out Transform book)
    {
        // S is the block size. The wall height h is 2.5 × 12/16 = 1.875, and c = 1.25 is the
        // half-width, so the box spans 2.5 × 1.875 × 2.5.
        const float S = 2.5f;
        float h = S * 12f / 16f, c = S * 0.5f;
        book = null;
        var root = new GameObject("MC_EnchantTable");
        root.transform.position = pos;
        var matTop = EnemySkins.MatFor(top);
        var matSide = EnemySkins.MatFor(side);
        // Null here makes Place fall through to a villager on this spot.
        if (matTop == null || matSide == null) { Object.Destroy(root); return null; }

        // The lid is all top texture.
        var v = new Il2CppSystem.Collections.Generic.List<Vector3>();
        var uv = new Il2CppSystem.Collections.Generic.List<Vector2>();
        var t = new Il2CppSystem.Collections.Generic.List<int>();
        Quad(v, uv, t, new Vector3(-c, h, -c), new Vector3(c, h, -c), new Vector3(c, h, c), new Vector3(-c, h, c), 0f, 1f);
        var padGo = new GameObject("top");
        padGo.transform.SetParent(root.transform, false);
        padGo.AddComponent<MeshFilter>().sharedMesh = MakeMesh(v, uv, t);
        padGo.AddComponent<MeshRenderer>().sharedMaterial = matTop;

        v = new(); uv = new(); t = new();
        float vCut = 0.75f;   // the lower 12 of the side texture's 16 texels
        Quad(v, uv, t, new Vector3(-c, 0, -c), new Vector3(c, 0, -c), new Vector3(c, h, -c), new Vector3(-c, h, -c), 0f, vCut);
        Quad(v, uv, t, new Vector3(c, 0, -c), new Vector3(c, 0, c), new Vector3(c, h, c), new Vector3(c, h, -c), 0f, vCut);
        Quad(v, uv, t, new Vector3(c, 0, c), new Vector3(-c, 0, c), new Vector3(-c, h, c), new Vector3(c, h, c), 0f, vCut);
        Quad(v, uv, t, new Vector3(-c, 0, c), new Vector3(-c, 0, -c), new Vector3(-c, h, -c), new Vector3(-c, h, c), 0f, vCut);
        var sideGo = new GameObject("sides");
        sideGo.transform.SetParent(root.transform, false);
        sideGo.AddComponent<MeshFilter>().sharedMesh = MakeMesh(v, uv, t);
        sideGo.AddComponent<MeshRenderer>().sharedMaterial = matSide;

        // The book (entity/enchantment/enchanting_table_book): two covers, each with its pages,
        // opened into a V above the table.
        var bookTex = McAssets.Tex("entity/enchantment/enchanting_table_book");
        var bookMat = bookTex != null ? EnemySkins.MatFor(bookTex) : null;
        // Without the book texture the table is built bare, and Tick skips the book animation
        // because book stays null.
        if (bookTex != null && bookMat != null)
        {
            // 2.5 / 16 × 0.9 = 0.140625 units per book pixel.
            float bs = S / 16f * 0.9f;   // size of one book pixel
            var bp = new GameObject("book").transform;
            bp.SetParent(root.transform, false);
            bp.localPosition = new Vector3(0f, h + S * 0.55f, 0f);
            // Covers, hinged at the spine.
            var coverL = EnemySkins.Part(bp, "coverL", new Vector3(-0.5f, 0f, 0f), new Vector3(-3f, 0f, 0f),
                new Vector3(6f, 10f, 1f), new Vector3(6f, 10f, 1f), 0, 0, bookTex, bookMat, bs);
            var coverR = EnemySkins.Part(bp, "coverR", new Vector3(0.5f, 0f, 0f), new Vector3(3f, 0f, 0f),
                new Vector3(6f, 10f, 1f), new Vector3(6f, 10f, 1f), 16, 0, bookTex, bookMat, bs);
            // Pages, just inside each cover.
            EnemySkins.Part(coverL, "pagesL", new Vector3(0f, 0f, -1f), new Vector3(-2.8f, 0f, 0f),
                new Vector3(5f, 8f, 1f), new Vector3(5f, 8f, 1f), 0, 10, bookTex, bookMat, bs);
            EnemySkins.Part(coverR, "pagesR", new Vector3(0f, 0f, -1f), new Vector3(2.8f, 0f, 0f),
                new Vector3(5f, 8f, 1f), new Vector3(5f, 8f, 1f), 12, 10, bookTex, bookMat, bs);
            // Opening each cover 28 degrees about the vertical spine forms the V.
            coverL.localRotation = Quaternion.Euler(0f, -28f, 0f);
            coverR.localRotation = Quaternion.Euler(0f, 28f, 0f);
            book = bp;
        }

        return root;
    }

    #endregion

    #region villagers

    // The villager skin: the base villager texture with the plains type and a random
    // profession overlay alpha-blended on top. Built once and cached.
    static Texture2D VillagerTexture()
    {
        // The first call picks the profession at random, and every later villager reuses that
        // texture.
        if (villagerTex != null) return villagerTex;
        var grey = McAssets.Tex("entity/villager/villager");
        if (grey == null) return null;
        var result = grey.GetPixels32();
        var profs = new[] { "farmer", "librarian", "cleric", "shepherd", "butcher", "cartographer", "fisherman", "armorer" };
        string prof = profs[Random.Range(0, profs.Length)];
        foreach (var name in new[] { "entity/villager/type/plains", $"entity/villager/profession/{prof}" })
        {
            var ov = McAssets.Tex(name);
            // The blend pairs pixels by index, so an overlay of a different size is skipped rather
            // than misaligned.
            if (ov == null || ov.width != grey.width || ov.height != grey.height) continue;
            var op = ov.GetPixels32();
            for (int i = 0; i < result.Length; i++)
            {
                var o = op[i]; if (o.a == 0) continue;
                // Standard alpha-over: base red 100 under overlay red 200 at alpha 128 gives 100 ×
                // 0.498 + 200 × 0.502 ≈ 150. The alpha keeps the larger of the two.
                float a = o.a / 255f;
                result[i] = new Color32(
                    (byte)(result[i].r * (1f - a) + o.r * a),
                    (byte)(result[i].g * (1f - a) + o.g * a),
                    (byte)(result[i].b * (1f - a) + o.b * a),
                    (byte)Mathf.Max(result[i].a, o.a));
            }
        }
        var tex = new Texture2D(grey.width, grey.height, TextureFormat.RGBA32, false);
        tex.SetPixels32(result); tex.Apply();
        // Point filtering and clamping keep the small pixel-art texture sharp with no bleeding at
        // its edges.
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        return villagerTex = Keep.It(tex);
    }

    static Villager BuildVillager(Vector3 pos, Texture2D tex)
    {
        // Scale of one model pixel. V is shorthand so the part coordinates can be written in model
        // pixels.
        const float px = 0.15f;
        Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        var mat = EnemySkins.MatFor(tex);
        if (mat == null) return null;
        var root = new GameObject("MC_Villager");
        root.transform.position = pos;
        // Random starting yaw. Tick later turns the villager toward a player within 40 units.
        root.transform.rotation = Quaternion.Euler(0f, Random.value * 360f, 0f);
        // The villager model: legs, body, robe, crossed arms, and the head with its nose.
        EnemySkins.Part(root.transform, "legR", V(2, 12, 0), V(0, -6, 0), V(4, 12, 4), V(4, 12, 4), 0, 22, tex, mat, px);
        EnemySkins.Part(root.transform, "legL", V(-2, 12, 0), V(0, -6, 0), V(4, 12, 4), V(4, 12, 4), 0, 22, tex, mat, px, true);
        EnemySkins.Part(root.transform, "body", V(0, 24, 0), V(0, -6, 0), V(8, 12, 6), V(8, 12, 6), 16, 20, tex, mat, px);
        EnemySkins.Part(root.transform, "robe", V(0, 24, 0), V(0, -9, 0), V(8.6f, 18.6f, 6.6f), V(8, 18, 6), 0, 38, tex, mat, px);
        // The arms: both arms and the middle piece under one pivot at (0, 21, 1), tilted for
        // the crossed pose.
        var arms = new GameObject("arms").transform;
        arms.SetParent(root.transform, false);
        // The pivot is scaled from model pixels to units, and the whole arm group is pitched 43
        // degrees on X.
        arms.localPosition = V(0, 21, 1) * px;
        arms.localRotation = Quaternion.Euler(-43f, 0, 0);
        EnemySkins.Part(arms, "armR", V(0, 0, 0), V(-6, -2, 0), V(4, 8, 4), V(4, 8, 4), 44, 22, tex, mat, px);
        EnemySkins.Part(arms, "armL", V(0, 0, 0), V(6, -2, 0), V(4, 8, 4), V(4, 8, 4), 44, 22, tex, mat, px, true);
        EnemySkins.Part(arms, "mid", V(0, 0, 0), V(0, -4, 0), V(8, 4, 4), V(8, 4, 4), 40, 38, tex, mat, px);
        // The head, with the nose on it.
        var head = EnemySkins.Part(root.transform, "head", V(0, 24, 0), V(0, 5, 0), V(8, 10, 8), V(8, 10, 8), 0, 0, tex, mat, px);
        EnemySkins.Part(head, "nose", V(0, 1, 5), V(0, 0, 0), V(2, 4, 2), V(2, 4, 2), 24, 0, tex, mat, px);
        return new Villager { go = root, head = head, pos = pos, offers = MakeOffers() };
    }

    static List<Offer> MakeOffers()
    {
        ItemLibrary.Build();
        // A negative zone counts as zero. The factor grows by 0.6 per zone: in zone 2 it is 2.2,
        // so the totem is 286 and the two apples are 154.
        int z = Mathf.Max(0, McTerrain.Zone);
        float zp = 1f + 0.6f * z;
        var offers = new List<Offer>
        {
            new() { item = ItemLibrary.Totem, count = 1, raw = Mathf.RoundToInt(130 * zp) },
            new() { item = ItemLibrary.GoldenApple, count = 2, raw = Mathf.RoundToInt(70 * zp) },
        };
        var pool = new List<Offer>
        {
            new() { item = ItemLibrary.Steak, count = 8, raw = 12 },
            new() { item = ItemLibrary.Arrow, count = 24, raw = 10 },
            new() { item = ItemLibrary.Shield, count = 1, raw = 35 },
            new() { item = ItemLibrary.Pearl, count = 2, raw = 28 },
            new() { item = ItemLibrary.HealPotion, count = 1, raw = 26 },
            new() { item = ItemLibrary.StrengthPotion, count = 1, raw = 42 },
            new() { item = ItemLibrary.Elytra, count = 1, raw = 150 },
            new() { item = ItemLibrary.Mace, count = 1, raw = 140 },
        };
        // Swords at indices 2 and 4 are offered only when the list is long enough. Diamond armor
        // uses every other entry, and books every third entry from index 3.
        if (ItemLibrary.Swords.Count > 2) pool.Add(new Offer { item = ItemLibrary.Swords[2], count = 1, raw = 45 });
        if (ItemLibrary.Swords.Count > 4) pool.Add(new Offer { item = ItemLibrary.Swords[4], count = 1, raw = 120 });
        for (int i = 0; i < (ItemLibrary.DiamondArmor?.Length ?? 0); i += 2)
            if (ItemLibrary.DiamondArmor[i] != null) pool.Add(new Offer { item = ItemLibrary.DiamondArmor[i], count = 1, raw = 110 });
        // A couple of enchanted books.
        if (ItemLibrary.Books != null)
            for (int k = 3; k < ItemLibrary.Books.Length; k += 3) if (ItemLibrary.Books[k] != null) pool.Add(new Offer { item = ItemLibrary.Books[k], count = 1, raw = 60 });
        // After the two fixed offers, random pool entries are drawn without repeats until there
        // are four. Null items use up their pool entry without adding an offer, so a small pool
        // can leave fewer than four.
        while (offers.Count < 4 && pool.Count > 0)
        {
            int idx = Random.Range(0, pool.Count);
            var o = pool[idx]; pool.RemoveAt(idx);
            if (o.item == null) continue;
            // Only chosen pool entries are scaled by zone: the shield's 35 becomes 77 in zone 2.
            o.raw = Mathf.Max(1, Mathf.RoundToInt(o.raw * zp));
            offers.Add(o);
        }
        return offers;
    }

    #endregion

    #region interaction

    /// <summary>
    /// Returns the cosine between the flattened camera (or player) forward and the flat direction
    /// to the target, and gives the flat distance through dist. It returns 1 when either vector is
    /// degenerate, so a station at the player's feet counts as faced.
    /// </summary>
    static float Aim(MyPlayer pl, Vector3 target, out float dist)
    {
        var to = target - pl.transform.position; to.y = 0f;
        dist = to.magnitude;
        var cam = PlayerCamera.Instance != null ? PlayerCamera.Instance.camera : null;
        var fwd = cam != null ? cam.transform.forward : pl.transform.forward;
        fwd.y = 0f;
        if (dist < 0.01f || fwd.sqrMagnitude < 0.01f) return 1f;
        return Vector3.Dot(fwd.normalized, to / dist);
    }

    static float Reach => 10.0f;

    /// The nearest station within reach that the player is facing.
    static void Nearest(MyPlayer pl, out Table t, out Villager v)
    {
        t = null; v = null;
        float best = float.MaxValue;
        foreach (var tt in tables)
        {
            if (tt.go == null) continue;
            float d; float dir = Aim(pl, tt.pos, out d);
            if (d < Reach && dir > 0.45f && d < best) { best = d; t = tt; v = null; }
        }
        foreach (var vv in villagers)
        {
            if (vv.go == null) continue;
            float d; float dir = Aim(pl, vv.pos, out d);
            if (d < Reach && dir > 0.45f && d < best) { best = d; v = vv; t = null; }
        }
    }

    public static string Prompt()
    {
        var pl = MyPlayer.Instance;
        if (pl == null) return "";
        Nearest(pl, out var t, out var v);
        if (t != null)
        {
            // The remaining time is rounded up, so 125.2 seconds gives s = 126 and shows "2:06".
            // Nothing is shown until the cooldown has fully passed.
            float left = t.readyAt - Time.time;
            if (left <= 0f) return "Enchanting table: free level";
            int s = Mathf.CeilToInt(left);
            return "Enchanting table: " + (s / 60) + ":" + (s % 60).ToString("00");
        }
        if (v != null) return "Villager: trade";
        return "";
    }

    /// <summary>
    /// Returns true when a station took the input, even a recharging table that only plays the
    /// locked sound. A villager with no trade UI returns false.
    /// </summary>
    public static bool TryUse(MinecraftMode m, McTradeUi ui)
    {
        var pl = MyPlayer.Instance;
        if (pl == null || m == null) return false;
        Nearest(pl, out var t, out var v);
        if (t != null)
        {
            if (Time.time < t.readyAt) { McSound.Play("block.chest.locked", 0.8f, 1f); m.Toast("The table is recharging"); return true; }
            // The cooldown starts before the level is granted, so a second press in the same frame
            // hits the recharging branch.
            t.readyAt = Time.time + TableCooldown;
            McSound.Play("block.enchantment_table.use", 1f, 1f);
            Fx.Puffs(t.pos + Vector3.up * 2.5f, new Color(0.7f, 0.4f, 1f), 14, 6f, 1.6f);
            m.GrantLevel();
            m.Toast("The enchanting table gave you a level");
            McAchievements.Award("enchant");
            return true;
        }
        if (v != null && ui != null)
        {
            McSound.Play("entity.experience_orb.pickup", 0.5f, 0.6f);
            // The UI gets the villager's own list, so changes made there persist for later visits.
            ui.Open(v.offers);
            return true;
        }
        return false;
    }
    #endregion

    /// <summary>
    /// Counts list entries, including any whose GameObject has already been destroyed.
    /// </summary>
    public static int TableCount => tables.Count;
}
