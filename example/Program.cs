// The start: builds the world, starts Plugin as the loader would, then reads one command a line
// from standard input and prints what a player would see. "help" lists the commands.
using System;
using System.IO;
using System.Linq;
using Aerolt.API;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        const string Help = @"Commands:
  step [N]                         run N frames (1), then show the view
  show                             the view, and the open menu's controls
  menu | close                     open or close Aerolt's menu
  click N | toggle N | hover N     use control N of the list
  pick N K                         choose option K of dropdown N
  type N TEXT                      type TEXT into field N and end the edit
  press KEY | hold KEY | release KEY   a key for one frame, or held (LeftAlt, F8, ...)
  attack primary|secondary|utility|special|off   hold a skill button
  sprint on|off | interact on|off
  view YAW PITCH                   turn the camera
  enemy N X Y Z [VX VY VZ]         place enemy N (1-4), with a speed
  give ID [N] | take ID [N]        items (Syringe, Hoof, Medkit, Infusion, Behemoth, Clover, LunarDagger, MissileVoid)
  lobby solo|client|public|private|friends|invite
  vehicle on|airship|off
  survivor Commando|Railgunner|Loader
  scope off|up|light|heavy|down | reload on|off
  fire                             fire the held skill's projectile
  snipe [weak]                     a Railgunner snipe shot, and a weak-point hit
  chest N fresh|opened|command     terminal N fresh|purchased|hidden
  clipboard [TEXT]                 show or set the clipboard
  scene NAME                       load another scene
  quit";

        public static int Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            using var world = new World(folder);
            Console.WriteLine("Data folder: " + folder);
            world.Start();
            world.Step();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits into at most three pieces: the command, the first argument, and the rest
                // of the line kept whole with its spaces. For example, "enemy 2 1 0 30 0 0 5"
                // gives "enemy", "2" and "1 0 30 0 0 5".
                var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with "#" are skipped before the echo, so a script
                // fed on standard input can carry its own notes.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit") break;
                // Only these exception kinds become a message, and then the loop goes on to the
                // next line; any other exception leaves Main. Out-of-range list indexes surface as
                // ArgumentOutOfRangeException, which is an ArgumentException.
                try { Run(world, words); }
                catch (Exception error) when (error is ArgumentException or FormatException or IndexOutOfRangeException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
                { Console.WriteLine("Cannot do that: " + error.Message + " (help lists the commands)"); }
            }
            // Reached both on "quit" and at the end of input. The using declaration then disposes
            // the world after "Bye." is printed.
            world.Quit();
            Console.WriteLine("Bye.");
            return 0;
        }

        /// <summary>
        /// Parses the first word of the piece at the index, because the last piece can hold several
        /// words. "type 5 hello" gives 5, a missing piece gives the fallback, and a non-number
        /// throws FormatException.
        /// </summary>
        static int N(string[] words, int index, int fallback = 1) => words.Length > index ? int.Parse(words[index].Split(' ')[0]) : fallback;
        static string Rest(string[] words, int index) => words.Length > index ? words[index] : "";
        /// <summary>
        /// Only the exact word "on" counts; "off", anything else or nothing switches the setting
        /// off.
        /// </summary>
        static bool On(string[] words) => Rest(words, 1) == "on";

        static void Run(World world, string[] words)
        {
            // Set by the commands that act on the menu, so the control list is printed after the
            // status.
            bool menu = false;
            switch (words[0])
            {
                // Returns before the status printout, as do "clipboard" and an unknown command.
                case "help": Console.WriteLine(Help); return;
                case "step": world.Step(N(words, 1)); break;
                case "show": menu = AeroltAPI.MenuOpen; break;
                // Each change is followed by a frame, so Plugin's Update and OnGUI have seen it
                // before the status is printed.
                case "menu": AeroltAPI.OpenMenu(); world.Step(); menu = true; break;
                case "close": AeroltAPI.CloseMenu(); world.Step(); break;
                case "click": world.Click(N(words, 1)); world.Step(); menu = true; break;
                case "toggle": world.Toggle(N(words, 1)); world.Step(); menu = true; break;
                case "hover": world.Hover(N(words, 1)); world.Step(); menu = true; break;
                case "pick": world.Pick(N(words, 1), N(words, 2)); world.Step(); menu = true; break;
                case "type": world.Type(N(words, 1), Rest(words, 2)); world.Step(); menu = true; break;
                // Input.pressed is emptied at the end of every frame, so "press" lasts one frame.
                // "hold" stays in Input.held until "release".
                case "press": Input.pressed.Add(Key(words)); world.Step(); break;
                case "hold": Input.held.Add(Key(words)); world.Step(); break;
                case "release": Input.held.Remove(Key(words)); world.Step(); break;
                case "attack": world.Attack(Rest(words, 1)); world.Step(); break;
                case "sprint": world.Body.isSprinting = On(words); world.Step(); break;
                case "interact": world.Body.inputBank.interact.down = On(words); world.Step(); break;
                case "view":
                    // Joins both arguments and splits them again, so "view 30 -10" gives yaw 30
                    // and pitch -10. A missing pitch throws IndexOutOfRangeException.
                    var angles = (Rest(words, 1) + " " + Rest(words, 2)).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Float).ToArray();
                    world.SetView(angles[0], angles[1]); world.Step(); break;
                case "enemy":
                    // Every coordinate sits in the third piece. Fewer than three numbers throws,
                    // and a speed is used only when six or more are given; otherwise the enemy
                    // stands still.
                    var values = Rest(words, 2).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Float).ToArray();
                    // Enemy numbers start at 1, so "enemy 1" is Enemies[0].
                    world.Place(world.Enemies[N(words, 1) - 1], new Vector3(values[0], values[1], values[2]),
                        values.Length >= 6 ? new Vector3(values[3], values[4], values[5]) : Vector3.zero);
                    world.Step(); break;
                // A missing id throws IndexOutOfRangeException, and an unknown id throws
                // KeyNotFoundException from the item dictionary.
                case "give": world.Give(words[1], N(words, 2)); world.Step(); break;
                // The count is negated, so World.Give removes that many.
                case "take": world.Give(words[1], -N(words, 2)); world.Step(); break;
                case "lobby": world.SetLobby(Rest(words, 1)); world.Step(); break;
                case "vehicle": world.SetVehicle(Rest(words, 1)); world.Step(); break;
                case "survivor": world.SetSurvivor(Rest(words, 1)); world.Step(); break;
                case "scope": world.SetScope(Rest(words, 1)); world.Step(); break;
                case "reload": world.SetReload(On(words)); world.Step(); break;
                case "fire": Console.WriteLine(world.Fire() ? "Fired." : "Hold a skill first (attack primary)."); world.Step(); break;
                case "snipe": world.Snipe(Rest(words, 1) == "weak"); world.Step(); break;
                case "chest":
                    var chest = world.Chests[N(words, 1) - 1];
                    // The two flags exclude each other; "fresh" or any other word clears both.
                    chest.isChestOpened = Rest(words, 2) == "opened"; chest.isCommandChest = Rest(words, 2) == "command"; world.Step(); break;
                case "terminal":
                    var terminal = world.Terminals[N(words, 1) - 1];
                    terminal.NetworkhasBeenPurchased = Rest(words, 2) == "purchased"; terminal.pickupIndexIsHidden = Rest(words, 2) == "hidden"; world.Step(); break;
                case "clipboard":
                    // Rejoins every piece after the command with single spaces, so text containing
                    // spaces is kept.
                    if (words.Length > 1) GUIUtility.systemCopyBuffer = Joined(words);
                    Console.WriteLine("Clipboard: " + GUIUtility.systemCopyBuffer); return;
                case "scene": world.LoadScene(Rest(words, 1)); world.Step(); break;
                default: Console.WriteLine("Unknown command; help lists them."); return;
            }
            Console.WriteLine(world.Status());
            if (menu) Console.WriteLine(world.Menu());
        }

        static string Joined(string[] words) => string.Join(" ", words.Skip(1));
        /// <summary>
        /// Invariant culture, so "1.5" parses the same whatever the machine's locale.
        /// </summary>
        static float Float(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Key names match without regard to case; an unknown name throws ArgumentException.
        /// </summary>
        static KeyCode Key(string[] words) => Enum.Parse<KeyCode>(Rest(words, 1), true);
    }
}
