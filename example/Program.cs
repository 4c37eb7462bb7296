/*
 * Runs GameHost from a line-based script on standard input. Main boots once, strips anything after
 * '#' on each line, splits the rest on whitespace and passes the first word to Run as the command.
 * Run parses numbers in the invariant culture and calls one GameHost method per command, printing
 * a confirmation or the status block. FormatException, ArgumentException and
 * InvalidOperationException are printed as "error: ..." and the next line is read.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace OppressorExample
{
    /// <summary>
    /// Reads one command a line from standard input ('#' starts a comment) and prints what each did.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            GameHost.Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int hash = line.IndexOf('#');
                // Splitting with a null separator splits on any whitespace. "wait 0.5  # settle"
                // becomes ["wait", "0.5"], and a line holding only a comment is skipped.
                var words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    Run(words[0], words.Skip(1).ToArray());
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
                {
                    Console.WriteLine($"error: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The index i is zero-based, but the message counts from one, so a missing args[2] reports
        /// "missing number 3".
        /// </summary>
        private static float N(string[] args, int i)
        {
            if (i >= args.Length) throw new FormatException($"missing number {i + 1}");
            // The invariant culture makes "0.5" read the same under any locale. "0,5" is rejected
            // as a bad number.
            if (!float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) throw new FormatException($"bad number '{args[i]}'");
            return f;
        }

        /// <summary>
        /// Reads three numbers starting at i. The wall command reads its centre from 0 to 2 and its
        /// size from 3 to 5.
        /// </summary>
        private static Vector3 V(string[] args, int i) => new Vector3(N(args, i), N(args, i + 1), N(args, i + 2));

        private static void NeedPlayer()
        {
            if (!GameHost.Player) throw new InvalidOperationException("no player body: spawn first");
        }

        private static void Run(string command, string[] args)
        {
            switch (command)
            {
                case "loadout":
                    // Each argument must be slot=integer. "skin=2 special=1" gives skin 2, no
                    // livery change and special 1, and a repeated slot keeps its last value. Range
                    // checks happen in SetLoadout.
                    int? skin = null, livery = null, special = null;
                    foreach (var pair in args.Select(a => a.Split('=')))
                    {
                        if (pair.Length != 2 || !int.TryParse(pair[1], out int value)) throw new FormatException($"bad loadout entry '{string.Join("=", pair)}'");
                        if (pair[0] == "skin") skin = value;
                        else if (pair[0] == "livery") livery = value;
                        else if (pair[0] == "special") special = value;
                        else throw new FormatException($"unknown loadout slot '{pair[0]}'");
                    }
                    GameHost.SetLoadout(skin, livery, special);
                    Console.WriteLine("loadout set");
                    break;
                case "lobby":
                    GameHost.ShowLobby();
                    Console.Write(GameHost.Status());
                    break;
                case "spawn":
                    // With fewer than three numbers the body spawns at (0, 1, 0), just above the
                    // floor.
                    GameHost.SpawnPlayer(args.Length >= 3 ? V(args, 0) : new Vector3(0f, 1f, 0f));
                    Console.WriteLine("spawned " + GameHost.Player.name);
                    break;
                case "enemy":
                    NeedPlayer();
                    // An optional fourth number sets the enemy's health, defaulting to 1000.
                    var enemy = GameHost.SpawnEnemy(V(args, 0), args.Length > 3 ? N(args, 3) : 1000f);
                    Console.WriteLine("spawned " + enemy.name);
                    break;
                case "projectile":
                    Console.WriteLine("spawned " + GameHost.SpawnProjectile(V(args, 0)).name);
                    break;
                case "wall":
                    GameHost.AddWall(V(args, 0), V(args, 3));
                    Console.WriteLine("wall added");
                    break;
                case "item":
                    NeedPlayer();
                    if (args.Length < 2 || !int.TryParse(args[1], out int count)) throw new FormatException("usage: item <name> <count>");
                    GameHost.GiveItem(args[0], count);
                    Console.WriteLine($"gave {count} {args[0]}");
                    break;
                case "aim":
                    NeedPlayer();
                    GameHost.SetAim(V(args, 0));
                    break;
                case "move":
                    NeedPlayer();
                    GameHost.SetMove(N(args, 0), N(args, 1));
                    break;
                case "press":
                case "release":
                    NeedPlayer();
                    // Buttons are applied in order, so an unknown name throws after the earlier
                    // ones have already changed.
                    foreach (var button in args) GameHost.SetButton(button, command == "press");
                    break;
                case "wait":
                    // Each wait ends by printing the full status block, which also empties the
                    // sound log.
                    float seconds = N(args, 0);
                    GameHost.Wait(seconds);
                    Console.Write(GameHost.Status());
                    break;
                case "teleport":
                    NeedPlayer();
                    GameHost.Teleport(V(args, 0));
                    Console.WriteLine("teleported");
                    break;
                case "kill":
                    NeedPlayer();
                    Console.WriteLine(GameHost.Kill() ? "killed the player's body" : "the body is already dead");
                    break;
                case "camera":
                    // "camera follow" unpins; anything else must be three numbers. The reply is
                    // chosen by argument count, so one argument always prints "follows".
                    GameHost.PinCamera(args.Length == 1 && args[0] == "follow" ? (Vector3?)null : V(args, 0));
                    Console.WriteLine(args.Length == 1 ? "camera follows the player" : "camera pinned");
                    break;
                case "watch":
                    NeedPlayer();
                    // "player" retargets the HUD to the player body; otherwise the single argument
                    // must equal a live enemy's name such as Enemy2.
                    var watched = args.Length == 1 && args[0] == "player" ? GameHost.Player
                        : GameHost.Enemies.FirstOrDefault(e => e && args.Length == 1 && e.name == args[0]);
                    if (!watched) throw new ArgumentException("usage: watch player|EnemyN");
                    GameHost.Hud.targetBodyObject = watched;
                    Console.WriteLine("the HUD watches " + watched.name);
                    break;
                case "status":
                    Console.Write(GameHost.Status());
                    break;
                default:
                    // An unknown command is printed rather than thrown, so it never reaches Main's
                    // catch.
                    Console.WriteLine($"error: unknown command '{command}'");
                    break;
            }
        }
    }
}
