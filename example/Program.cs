// The host's part: boots the mod into the game stand-in, then plays one command a line from stdin.
using System;
using System.Globalization;
using System.Linq;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// With no argument the game folder is one named game under the working directory; Boot creates its
// BepInEx/config folder and loads every plugin class in the mod's assembly.
Host.Boot(args.Length > 0 ? args[0] : "game", typeof(MegabonkSteve.Plugin).Assembly);
string line;
while ((line = Console.ReadLine()) != null)
{
    // Blank lines are skipped, and repeated spaces give no empty words, so "goto  3 -4" still
    // reads as x 3 and z -4.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    // The invariant culture makes 0.5 parse the same under every locale.
    float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    // Any exception from a command, such as a missing or malformed number or no player yet, is
    // printed as the command's name and the message, and the loop goes on with the next line.
    try
    {
        switch (a[0])
        {
            case "run": Host.NewRun(); break;
            case "stage": Host.NextStage(); break;
            // Host steps fixed 0.05 s frames, rounded, so wait 1 runs 20 frames.
            case "wait": Host.Wait(F(1)); break;
            case "goto": Host.Goto(F(1), F(2)); break;
            case "look": Host.Look(F(1), F(2)); break;
            case "key": Host.Press(Enum.Parse<KeyCode>(a[1])); break;
            case "click": Host.Click(F(1), F(2)); break;
            case "gold": MyPlayer.Instance.inventory.goldInt = int.Parse(a[1]); break;
            case "open":
                var me = MyPlayer.Instance.transform.position;
                // Picks the chest nearest the player by squared distance; with no active chest
                // First throws, and the command reports it.
                Host.Open(Object.FindObjectsOfType<InteractableChest>().OrderBy(c => (c.transform.position - me).sqrMagnitude).First());
                break;
            // Only the word boss spawns a boss; the enemy appears five units ahead of the player
            // and is killed at once.
            case "kill": Host.Kill(Host.SpawnEnemy(a.Length > 1 && a[1] == "boss")); break;
            case "die": Host.Die(); break;
            case "show": Show(); break;
            default: Console.WriteLine("unknown command: " + line); break;
        }
    }
    catch (Exception e) { Console.WriteLine(a[0] + ": " + e.Message); }
}

// Prints the objects named MC_ that are not canvases, with their distance from the player, then
// the sounds still playing, then each canvas with its enabled non-empty texts, so the HUD canvas
// shows up only in that last loop.
static void Show()
{
    var p = MyPlayer.Instance;
    Console.WriteLine(FormattableString.Invariant($"time {Time.time:F2}  zone {GameManager.Instance.stage}  kills {GameManager.Instance.kills}"));
    if (p != null)
        Console.WriteLine($"player {p.transform.position}  gold {p.inventory.goldInt}  level {p.inventory.playerXp.level}");
    foreach (var c in Object.FindObjectsOfType<InteractableChest>())
        Console.WriteLine($"{c.name} {c.chestType} {c.transform.position}");
    foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("MC_") && t.GetComponent<Canvas>() == null))
        Console.WriteLine(t.name + " " + t.position + (p != null ? FormattableString.Invariant($"  {(t.position - p.transform.position).magnitude:F1} away") : ""));
    foreach (var s in Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
        Console.WriteLine("sound " + s.clip.name);
    foreach (var c in Object.FindObjectsOfType<Canvas>())
    {
        var texts = c.GetComponentsInChildren<Text>(false).Where(t => t.enabled && t.text != "").Select(t => t.text);
        Console.WriteLine("[" + c.name + "] " + string.Join(" | ", texts));
    }
}
