/*
 * Integration tests that drive the mod through Host as a player would: new runs, movement, key
 * presses, clicks, deaths and enemy kills. Assertions read what is on screen by finding objects by
 * name and collecting the visible Text under the mod's canvases (HUD, trade panel, toasts, run
 * summary). Every test shares one booted game, a temporary game folder and the achievements file
 * on disk, so the assembly turns off parallel tests. Each test starts a new run before it acts,
 * because earlier runs leave state behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using MegabonkSteve;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a fresh run through Host as a player would: keys, clicks and game events.
public class ModTests
{
    /// <summary>
    /// The folder name includes the process id, so two test processes never share a game folder or
    /// an achievements file.
    /// </summary>
    private static readonly string GameDir = Path.Combine(Path.GetTempPath(), "mod-tests-" + System.Environment.ProcessId);
    /// <summary>
    /// The tests expect this file to hold the earned advancement ids, one per line.
    /// </summary>
    private static readonly string AchievementsFile = Path.Combine(GameDir, "BepInEx", "config", nameof(MegabonkSteve) + "_achievements.txt");

    /// <summary>
    /// Host boots once, before any member of the class is first used; every test then runs in that
    /// same game.
    /// </summary>
    static ModTests() => Host.Boot(GameDir, typeof(Plugin).Assembly);

    /// <summary>
    /// The summary test shows that a fresh run starts at level 1.
    /// </summary>
    private static int Level => MyPlayer.Instance.inventory.playerXp.level;
    /// <summary>
    /// FindObjectsOfType returns only active objects, so an empty result means nothing with that
    /// exact name is live.
    /// </summary>
    private static Transform[] Named(string name) => Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();
    /// <summary>
    /// Only Text components that are active and enabled count, in hierarchy order, so an empty
    /// array means the canvas shows nothing.
    /// </summary>
    private static string[] Texts(string canvas) =>
        Named(canvas).SelectMany(c => c.GetComponentsInChildren<Text>(false)).Where(t => t.enabled).Select(t => t.text).ToArray();
    /// <summary>
    /// The first HUD line holds prompts and messages; the second holds the item line, such as "1 x
    /// Totem of Undying".
    /// </summary>
    private static string Hud => Texts("MC_HUD")[0];

    // The stations go down 8 s into a zone.
    private static void StartRun(float wait = 8.5f)
    {
        Host.NewRun();
        Host.Wait(wait);
    }

    /// <summary>
    /// Standing 5 units along +x and turning toward the station brings up its prompt; the extra
    /// step lets the HUD refresh.
    /// </summary>
    private static void Face(Transform station)
    {
        var p = station.position;
        Host.Goto(p.x + 5f, p.z);
        Host.Look(p.x, p.z);
        Host.Wait(Host.Step);
    }

    // The middle of offer row i on the 1920x1080 screen, where the panel is drawn at 3x.
    private static void ClickRow(int i) => Host.Click(846f, 639f - 75f * i);

    // Forgets every earned advancement and lets the toasts of earlier tests run out.
    private static void ForgetAchievements()
    {
        // The private static set is read through reflection. Clearing both the set and the file
        // resets memory and disk, so earlier tests leave no earned advancements.
        var done = (HashSet<string>)typeof(McAchievements).GetField("done", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        done.Clear();
        File.Delete(AchievementsFile);
        Host.Wait(12f);
    }

    [Fact]
    public void StationsArePlacedInEachZone()
    {
        // At 7.5 s the stations have not been placed yet; the 1 s wait in the loop crosses the 8 s
        // mark.
        StartRun(7.5f);
        Assert.Empty(Named("MC_EnchantTable"));
        for (int zone = 0; zone < 2; zone++)
        {
            Host.Wait(1f);
            var tables = Named("MC_EnchantTable");
            var villagers = Named("MC_Villager");
            Assert.Equal(2, tables.Length);
            Assert.Equal(2, villagers.Length);
            var all = tables.Concat(villagers).ToArray();
            foreach (var s in all)
            {
                Assert.Equal(0f, s.position.y, 3);
                Assert.InRange(s.position.magnitude, 30f, 80f);
                Assert.NotNull(s.Find("MinimapIcon"));
                // Each station must be at least 25 units from every other station in the same
                // zone.
                Assert.All(all.Where(o => o != s), o => Assert.True((o.position - s.position).magnitude >= 25f));
            }
            Host.NextStage();
            // Waiting 7.5 s after the stage change puts the next check at 8.5 s into that zone as
            // well.
            Host.Wait(7.5f);
        }
    }

    [Fact]
    public void EnchantingTableGivesALevelThenRecharges()
    {
        StartRun();
        Face(Named("MC_EnchantTable")[0]);
        Assert.Equal("Enchanting table: free level", Hud);
        Host.Press(KeyCode.E);
        Assert.Equal(2, Level);
        Assert.Equal("The enchanting table gave you a level", Hud);
        Host.Wait(3.5f);
        // The cooldown is 210 s and the display rounds up: 210 - 3.5 = 206.5 s shows as 3:27.
        Assert.Equal("Enchanting table: 3:27", Hud);
        Host.Press(KeyCode.E);
        Assert.Equal(2, Level);
        Assert.Equal("The table is recharging", Hud);
    }

    [Fact]
    public void TableIsReadyAgainAfterItsCooldown()
    {
        StartRun();
        Face(Named("MC_EnchantTable")[0]);
        Host.Press(KeyCode.E);
        // After 209.5 s, 0.5 s is left, which rounds up to 0:01; one more second makes the table
        // ready again.
        Host.Wait(209.5f);
        Assert.Equal("Enchanting table: 0:01", Hud);
        Host.Wait(1f);
        Assert.Equal("Enchanting table: free level", Hud);
        Host.Press(KeyCode.E);
        Assert.Equal(3, Level);
    }

    [Fact]
    public void VillagerTradesFromThePanel()
    {
        StartRun();
        Face(Named("MC_Villager")[0]);
        Assert.Equal("Villager: trade", Hud);
        Host.Press(KeyCode.E);
        Host.Wait(Host.Step);
        // An open trade panel pauses the game.
        Assert.Equal(0f, Time.timeScale);
        var rows = Texts("MC_TRADE_UI");
        Assert.Equal(10, rows.Length);
        // The ten rows are the title, the gold line, then a name and a price for each offer.
        Assert.Equal(new[] { "Villager", "0 gold", "Totem of Undying", "130", "2 x Golden Apple", "70" }, rows.Take(6));

        MyPlayer.Instance.inventory.goldInt = 500;
        ClickRow(0);
        Host.Wait(Host.Step);
        rows = Texts("MC_TRADE_UI");
        // Buying the 130 totem leaves 370 gold, and the other price goes from 70 to 77, a tenth
        // higher.
        Assert.Equal(new[] { "370 gold", "Totem of Undying", "SOLD", "2 x Golden Apple", "77" }, rows.Skip(1).Take(5));

        Host.Press(KeyCode.Escape);
        // Escape unpauses the game and hides the panel.
        Assert.Equal(1f, Time.timeScale);
        Assert.Empty(Texts("MC_TRADE_UI"));
        Assert.Equal("1 x Totem of Undying", Texts("MC_HUD")[1]);
    }

    [Fact]
    public void OffersArePricedByZoneAndNeedTheGold()
    {
        // Two stage changes put the run in zone 3, where prices are 2.2 times those of zone 1: 130
        // becomes 286 and 70 becomes 154.
        Host.NewRun();
        Host.NextStage();
        Host.NextStage();
        Host.Wait(8.5f);
        Face(Named("MC_Villager")[0]);
        Host.Press(KeyCode.E);
        ClickRow(0);
        Host.Wait(Host.Step);
        // With 0 gold the click buys nothing: there is no SOLD and the price stays the same.
        Assert.Equal(new[] { "0 gold", "Totem of Undying", "286", "2 x Golden Apple", "154" }, Texts("MC_TRADE_UI").Skip(1).Take(5));
        Host.Press(KeyCode.E);
        Assert.Equal("", Texts("MC_HUD")[1]);
    }

    [Fact]
    public void UsingATableToastsAndSavesAnAdvancement()
    {
        ForgetAchievements();
        StartRun();
        Face(Named("MC_EnchantTable")[0]);
        Host.Press(KeyCode.E);
        Host.Wait(0.2f);
        Assert.Equal(new[] { "Advancement Made!", "Enchanter" }, Texts("MC_TOAST"));
        var panel = (RectTransform)Named("MC_TOAST")[0].Find("bg");
        // After 0.2 s the toast is still sliding in from the right; one second later it rests at x
        // 0.
        Assert.True(panel.anchoredPosition.x > 0f);
        Assert.NotEmpty(Named("snd ui.toast.challenge_complete"));
        Host.Wait(1f);
        Assert.Equal(0f, panel.anchoredPosition.x);
        Assert.Equal(new[] { "enchant" }, File.ReadAllLines(AchievementsFile));
        Host.Wait(5f);
        // About 6.2 s after the award, the toast is gone.
        Assert.Empty(Texts("MC_TOAST"));
    }

    [Fact]
    public void ToastsQueueAndEachAdvancementToastsOnce()
    {
        ForgetAchievements();
        StartRun(Host.Step);
        McAchievements.Award("enchant");
        McAchievements.Award("trade");
        Host.Wait(1f);
        // The second award waits in a queue until the first toast has run its course.
        Assert.Equal("Enchanter", Texts("MC_TOAST")[1]);
        Host.Wait(5.5f);
        Assert.Equal("What a Deal!", Texts("MC_TOAST")[1]);
        Host.Wait(6f);

        StartRun(Host.Step);
        McAchievements.Award("enchant");
        McAchievements.Award("nonesuch");
        Host.Wait(0.5f);
        // An id that was already earned, or one the mod does not know, shows no toast.
        Assert.Empty(Texts("MC_TOAST"));
        Host.Die();
        var summary = Texts("MC_SUMMARY");
        // The first seven lines are the statistics; an advancement earned earlier still counts in
        // this run's list.
        Assert.Equal(new[] { "Achievements:", "  - Enchanter" }, summary.Skip(7));
        // Line order in the file is not fixed, so the lines are sorted before the comparison.
        Assert.Equal(new[] { "enchant", "trade" }, File.ReadAllLines(AchievementsFile).OrderBy(s => s));
    }

    [Fact]
    public void DeathShowsTheRunSummary()
    {
        // Starting 2 s in gives "Time survived: 0:02", and the stations are not placed yet, so
        // enchantments and trades stay at 0.
        StartRun(2f);
        Host.Open(Object.FindObjectsOfType<InteractableChest>()[0]);
        Host.Kill(Host.SpawnEnemy(false));
        Host.Die();
        Assert.Equal(new[]
        {
            "YOUR RUN", "Zone reached: 1 (Overworld)", "Time survived: 0:02", "Level: 1", "Enemies defeated: 1",
            "Chests opened: 1", "Enchantments: 0   Trades: 0", "No achievements this run",
        }, Texts("MC_SUMMARY"));
    }

    [Fact]
    public void SummaryHidesOnALateClickOrAfterTenSeconds()
    {
        StartRun(Host.Step);
        Host.Die();
        // The summary is still shown at 9.5 s and gone by 10.1 s.
        Host.Wait(9.5f);
        Assert.NotEmpty(Texts("MC_SUMMARY"));
        Host.Wait(0.6f);
        Assert.Empty(Texts("MC_SUMMARY"));

        StartRun(Host.Step);
        Host.Die();
        Host.Wait(0.5f);
        // A click half a second after death is ignored; the same click one second after death
        // closes the summary.
        Host.Click(100f, 100f);
        Assert.NotEmpty(Texts("MC_SUMMARY"));
        Host.Wait(0.5f);
        Host.Click(100f, 100f);
        Assert.Empty(Texts("MC_SUMMARY"));
    }

    [Fact]
    public void ABossDropsAGoldChestByItsBody()
    {
        StartRun(Host.Step);
        Host.Kill(Host.SpawnEnemy(false));
        // An ordinary enemy drops no chest; only the boss does.
        Assert.Empty(Named("BossChest(Clone)"));
        var boss = Host.SpawnEnemy(true);
        var body = boss.transform.position;
        Host.Kill(boss);
        var chest = Assert.Single(Named("BossChest(Clone)"));
        Assert.Equal(EChest.Gold, chest.GetComponent<InteractableChest>().chestType);
        Assert.True((chest.position - body).magnitude < 0.01f);
        Assert.NotEmpty(Named("snd entity.lightning_bolt.impact"));
        // The message reaches the HUD one step after the kill.
        Host.Wait(Host.Step);
        Assert.Equal("The boss dropped a treasure chest!", Hud);
    }
}
