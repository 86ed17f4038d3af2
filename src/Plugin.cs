/*
 * Binds the plugin's settings, loads the saved builds and aim presets, and runs the item tracker,
 * the aim engine and the menu sections every frame. Awake builds the objects in dependency order
 * and registers the menu sections with the Aerolt extension API. Update refreshes the catalog at
 * most once a second and ticks the tracker, which pauses after its first exception. It then ticks
 * the aim engine, and ticks the visible sections while the menu is open. OnGUI draws the aim
 * overlay only on repaint, and a scene change resets the aim and tracker state.
 */
using System;
using System.IO;
using AeroLTPlus.AimAssist;
using AeroLTPlus.Compatibility;
using AeroLTPlus.Core;
using AeroLTPlus.ItemTracker;
using AeroLTPlus.UI;
using Aerolt.API;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AeroLTPlus
{
    /// <summary>
    /// The menu language; the Language setting's list index is cast straight to it.
    /// </summary>
    internal enum UiLanguage { Game, English, Russian }

    /// <summary>
    /// Binds every setting to the plugin's config file once, at construction; other code reads each
    /// entry's Value when needed, so it always gets the current setting.
    /// </summary>
    internal sealed class Configuration
    {
        internal readonly ConfigEntry<bool> EnableAim, EnableBuilds, EnableTracker;
        internal readonly ConfigEntry<bool> ShowBuildPriorities;
        internal readonly ConfigEntry<bool> PrivateHost;
        internal readonly ConfigEntry<bool> FovIndicator, TargetIndicator, WeakIndicator, Diagnostics;
        internal readonly ConfigEntry<KeyCode> ActivationKey, QuickToggle;
        internal readonly ConfigEntry<UiLanguage> Language;
        internal readonly ConfigEntry<int> AimCandidates, VisibilityRays;
        internal readonly ConfigEntry<Color> AimColor, WeakColor;
        internal readonly string DataDir;

        internal Configuration(ConfigFile file)
        {
            // Both JSON files that PersistentState manages live in this subfolder of the BepInEx
            // config path.
            DataDir = Path.Combine(Paths.ConfigPath, "AeroltPlus");
            EnableAim = file.Bind("Aim", "Enabled", false, "Enable the local camera assist.");
            FovIndicator = file.Bind("Aim", "ShowFovCircle", false, "Draw the full-angle cone using the current vertical camera FOV.");
            TargetIndicator = file.Bind("Aim", "ShowTargetMarker", false, "Show the selected aim point.");
            WeakIndicator = file.Bind("Aim", "WeakPointIndicator", true, "Use a small diamond at the chosen sniper target.");
            ActivationKey = file.Bind("Aim", "ActivationKey", KeyCode.LeftAlt, "Key used in Hold key mode.");
            QuickToggle = file.Bind("Aim", "QuickToggle", KeyCode.F8, "Toggle Aim+ during local gameplay.");
            // These two settings are bound through BindRange, so they carry an inclusive range;
            // Candidates, for example, defaults to 28 and is kept within 8 to 64.
            AimCandidates = BindRange(file, "Aim", "Candidates", 28, 8, 64, "Maximum ranked zones in one acquisition pass.");
            VisibilityRays = BindRange(file, "Aim", "VisibilityRays", 26, 4, 60, "Maximum line-of-sight queries in an acquisition pass.");
            AimColor = file.Bind("Aim", "TargetColor", new Color(.32f,.84f,1f), "Body marker and cone color.");
            WeakColor = file.Bind("Aim", "WeakPointColor", new Color(1f,.66f,.24f), "Sniper target marker color.");
            EnableBuilds = file.Bind("Builds", "Enabled", true, "Enable the local build library and editor.");
            EnableTracker = file.Bind("Tracker", "Enabled", true, "Track the local inventory against the active build.");
            ShowBuildPriorities = file.Bind("Tracker", "ShowBuildPriorities", true,
                "Mark outstanding high-priority items in their original Aerolt ESP labels.");
            PrivateHost = file.Bind("General", "EnablePrivateHost", false, "Allow Aim+ on the consenting private co-op host.");
            Language = file.Bind("General", "Language", UiLanguage.Game, "Game, English, or Russian.");
            Diagnostics = file.Bind("General", "Diagnostics", false, "Collect aggregate timing and Railgunner verification counters.");
        }

        /// <summary>
        /// Works like Bind but wraps the description in a ConfigDescription with an
        /// AcceptableValueRange; T must be IComparable so the range can compare values.
        /// </summary>
        private static ConfigEntry<T> BindRange<T>(ConfigFile file, string section, string name, T value, T minimum, T maximum, string description) where T : IComparable =>
            file.Bind(section, name, value, new ConfigDescription(description, new AcceptableValueRange<T>(minimum, maximum)));
    }

    /// <summary>
    /// Holds the builds library and the aim presets loaded from two JSON files. When a file fails
    /// to load, its error is recorded and blocks every later update, so the empty fallback never
    /// overwrites the unreadable file.
    /// </summary>
    internal sealed class PersistentState
    {
        private readonly string buildFile;
        private readonly string aimFile;

        internal Library Builds { get; private set; }
        internal AimPresets Presets { get; private set; }
        /// <summary>
        /// Rises by one after each successful preset update, so readers can detect new presets by
        /// comparing numbers.
        /// </summary>
        internal int AimRevision { get; private set; }
        internal string BuildsError { get; }
        internal string AimError { get; }

        internal PersistentState(string directory, BepInEx.Logging.ManualLogSource log)
        {
            buildFile = Path.Combine(directory, "builds.json");
            aimFile = Path.Combine(directory, "aim-presets.json");
            // The two files load independently, so a broken builds file leaves the presets usable;
            // the out variable from the first call is reused by the second.
            Builds = Load(buildFile, new Library(), library => library.Validate(), out var error); BuildsError = error;
            Presets = Load(aimFile, new AimPresets(), presets => presets.Validate(), out error); AimError = error;

            // A missing file returns the fallback with no error, so a first run starts empty and
            // can still save. Any read, decode or validation exception also returns the fallback,
            // and sets error to "file name: message", which is logged as a warning.
            T Load<T>(string path, T fallback, Action<T> validate, out string error)
            {
                error = null;
                try
                {
                    if (!File.Exists(path)) return fallback;
                    T value = JsonFiles.Decode<T>(JsonFiles.Read(path, JsonFiles.LibraryLimit), JsonFiles.LibraryLimit);
                    validate(value);
                    return value;
                }
                catch (Exception e)
                {
                    error = Path.GetFileName(path) + ": " + e.Message;
                    log.LogWarning(error);
                    return fallback;
                }
            }
        }

        /// <summary>
        /// Round-trips the library through JSON to get an independent copy, lets edit change it,
        /// validates it and writes it, and only then replaces Builds. If edit, Validate or Write
        /// throws, Builds keeps its previous value.
        /// </summary>
        internal void UpdateBuilds(Action<Library> edit)
        {
            if (BuildsError != null) throw new InvalidDataException(BuildsError);
            Library copy = JsonFiles.Decode<Library>(JsonFiles.Encode(Builds, JsonFiles.LibraryLimit), JsonFiles.LibraryLimit);
            edit(copy); copy.Validate();
            JsonFiles.Write(buildFile, JsonFiles.Encode(copy, JsonFiles.LibraryLimit), true);
            Builds = copy;
        }

        /// <summary>
        /// Uses the same copy, validate, write and swap order as UpdateBuilds; AimRevision rises
        /// only after the swap, so a failed edit never counts.
        /// </summary>
        internal void UpdateAim(Action<AimPresets> edit)
        {
            if (AimError != null) throw new InvalidDataException(AimError);
            AimPresets copy = JsonFiles.Decode<AimPresets>(JsonFiles.Encode(Presets, JsonFiles.LibraryLimit), JsonFiles.LibraryLimit);
            edit(copy); copy.Validate();
            JsonFiles.Write(aimFile, JsonFiles.Encode(copy, JsonFiles.LibraryLimit), true);
            Presets = copy;
            AimRevision++;
        }
    }

    /// <summary>
    /// Gathers Stopwatch tick durations as a running total, the largest single sample and a sample
    /// count.
    /// </summary>
    internal sealed class Timing
    {
        private long elapsed, peak, samples;

        /// <summary>
        /// started must be a Stopwatch.GetTimestamp value taken before the measured work.
        /// </summary>
        internal void Record(long started)
        {
            long duration = System.Diagnostics.Stopwatch.GetTimestamp() - started;
            elapsed += duration; peak = Math.Max(peak, duration); samples++;
        }

        internal string Format(string tag)
        {
            // Returning early on zero samples avoids dividing by zero.
            if (samples == 0) return tag + " n=0";
            // Converts ticks to milliseconds: at 10,000,000 ticks per second one tick is 0.0001
            // ms, so 250,000 ticks over 10 samples print avg=2.500 ms.
            double ms = 1000d / System.Diagnostics.Stopwatch.Frequency;
            return FormattableString.Invariant($"{tag} n={samples} avg={elapsed * ms / samples:F3} ms peak={peak * ms:F3} ms");
        }

        /// <summary>
        /// The chained assignment sets all three counters to zero.
        /// </summary>
        internal void Reset() => elapsed = peak = samples = 0;
    }

    internal sealed class Localization
    {
        private readonly Configuration config;
        internal Localization(Configuration config) => this.config = config;

        /// <summary>
        /// True when the setting forces Russian, or when it follows the game and the game's current
        /// language name is "RU" in any letter case.
        /// </summary>
        internal bool Russian => config.Language.Value == UiLanguage.Russian ||
            (config.Language.Value == UiLanguage.Game && Language.currentLanguageName.Equals("RU", StringComparison.OrdinalIgnoreCase));
        internal string Pick(string en, string ru) => Russian ? ru : en;

        /// <summary>
        /// A null or empty token returns the fallback without a lookup. A result equal to the token
        /// is treated as unresolved and also gives the fallback. Game mode asks for the current
        /// language; the forced modes ask for "RU" or "en" directly.
        /// </summary>
        internal string Token(string token, string fallback)
        {
            if (string.IsNullOrEmpty(token)) return fallback;
            var choice = config.Language.Value;
            if (choice == UiLanguage.Game)
            {
                string s = Language.GetString(token);
                return s == token ? fallback : s;
            }
            string code = choice == UiLanguage.Russian ? "RU" : "en";
            string forced = Language.GetString(token, code);
            return forced == token ? fallback : forced;
        }

        /// <summary>
        /// Maps a short reason code to a status message; any unknown code gives an empty string.
        /// </summary>
        internal string Block(string reason) => reason switch
        {
            "host" => Pick("Turn on host access for Aim+ in private co-op.", "В приватном кооперативе включи разрешение для хоста на Aim+."),
            "client" => Pick("In co-op, Aim+ is available to the host.", "В кооперативе Aim+ доступен только хосту."),
            "lobby" => Pick("Co-op hosts need a private or friends-only lobby for Aim+.", "В кооперативе для Aim+ хосту нужно приватное лобби или лобби для друзей."),
            "hook" => Pick("Game integration failed. See the BepInEx log.", "Игровая интеграция недоступна. См. журнал BepInEx."),
            "network" => Pick("Waiting for a local run.", "Ожидание локального забега."),
            _ => ""
        };

        /// <summary>
        /// Any phase not listed here gets the waiting-for-player text; the HoldKey text shows the
        /// configured KeyCode by its enum name.
        /// </summary>
        internal string Aim(AimPhase phase) => phase switch
        {
            AimPhase.Disabled => Pick("Off", "Выключен"),
            AimPhase.Unavailable => Pick("Unavailable", "Недоступен"),
            AimPhase.Inactive => Pick("Waiting for camera input", "Ожидание управления камерой"),
            AimPhase.Network => Pick("Paused in this lobby", "Пауза в этом лобби"),
            AimPhase.Interface => Pick("Paused in menus", "Пауза в меню"),
            AimPhase.Vehicle => Pick("Camera controlled by the game", "Камерой управляет игра"),
            AimPhase.Interacting => Pick("Interacting", "Взаимодействие"),
            AimPhase.Reload => Pick("Scope exit or reload", "Выход из прицела или перезарядка"),
            AimPhase.PresetDisabled => Pick("Disabled by preset or scope settings", "Отключён в пресете или прицеле"),
            AimPhase.ZeroStrength => Pick("Strength is 0%", "Сила 0%"),
            AimPhase.Sprint => Pick("Paused while sprinting", "Пауза при спринте"),
            AimPhase.WaitingForKey => Pick($"Hold {config.ActivationKey.Value}", $"Удерживайте {config.ActivationKey.Value}"),
            AimPhase.WaitingForAttack => Pick("Waiting for an attack", "Ждёт нажатия атаки"),
            AimPhase.Locating => Pick("No eligible target in the cone", "В круге нет подходящей цели"),
            AimPhase.NoCandidate => Pick("No visible target in the cone", "В круге нет видимой цели"),
            AimPhase.Aligned => Pick("Target acquired", "Цель захвачена"),
            AimPhase.Correcting => Pick("Correcting", "Корректирует"),
            _ => Pick("Waiting for the local player", "Ожидание персонажа")
        };
    }

    /// <summary>
    /// Immediate-mode drawing helpers that draw the white texture tinted through GUI.color; they
    /// only draw inside OnGUI, where Plugin calls them during repaint.
    /// </summary>
    internal static class OverlayInk
    {
        /// <summary>
        /// Approximates a circle with 48 straight segments of 7.5 degrees each, starting right of
        /// the center; the last point, at 2π, meets the first and closes the ring.
        /// </summary>
        internal static void Ring(Vector2 center, float radius, Color color, float width)
        {
            Vector2 earlier = center + new Vector2(radius, 0);
            const int segments = 48;
            for (int index = 1; index <= segments; index++)
            {
                float angle = index * Mathf.PI * 2 / segments;
                Vector2 point = center + radius * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Line(earlier, point, color, width);
                earlier = point;
            }
        }

        /// <summary>
        /// The diamond joins four points placed size away along the axes; otherwise a square 2 *
        /// size wide is outlined around the point, so a size of 6 gives a 12 by 12 box.
        /// </summary>
        internal static void Mark(Vector2 point, float size, Color color, bool diamond)
        {
            if (diamond)
            {
                Vector2 top = point + new Vector2(0, -size), right = point + new Vector2(size, 0);
                Vector2 bottom = point + new Vector2(0, size), left = point + new Vector2(-size, 0);
                Line(top, right, color, 1.5f); Line(right, bottom, color, 1.5f);
                Line(bottom, left, color, 1.5f); Line(left, top, color, 1.5f);
            }
            else
            {
                Outline(new Rect(point.x - size, point.y - size, 2 * size, 2 * size), color);
            }
        }

        /// <summary>
        /// Draws four one-pixel strips just inside the rectangle's edges.
        /// </summary>
        internal static void Outline(Rect rect, Color color)
        {
            Fill(new Rect(rect.x, rect.y, rect.width, 1), color);
            Fill(new Rect(rect.x, rect.yMax - 1, rect.width, 1), color);
            Fill(new Rect(rect.x, rect.y, 1, rect.height), color);
            Fill(new Rect(rect.xMax - 1, rect.y, 1, rect.height), color);
        }

        internal static void Fill(Rect rect, Color color)
        {
            // Restores the earlier tint so it does not carry over into later GUI drawing.
            var old = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Rotates GUI.matrix around from by the segment's angle, then draws a flat bar of length
        /// |delta| and thickness width centered on the segment. Restoring the matrix afterward
        /// stops rotations from piling up across calls.
        /// </summary>
        private static void Line(Vector2 from, Vector2 to, Color color, float width = 1.5f)
        {
            Vector2 delta = to - from;
            Matrix4x4 matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
            Fill(new Rect(from.x, from.y - width * .5f, delta.magnitude, width), color);
            GUI.matrix = matrix;
        }
    }

    [BepInPlugin(Id, "AeroltPlus", Version)]
    [BepInDependency("com.Lodington.Aerolt", "4.3.1")]
    [BepInProcess("Risk of Rain 2.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "aeroltplus.ror2", Version = "1.0.4";
        /// <summary>
        /// Created once in Awake, ticked while the menu is open, hidden if they throw, and disposed
        /// in OnDestroy.
        /// </summary>
        private MenuSection[] sections;
        private BuildEsp buildEsp;
        /// <summary>
        /// Set after the first tracker exception; nothing in this class clears it.
        /// </summary>
        private bool trackerFault;
        /// <summary>
        /// Uses unscaled time, so refreshes continue while game time is paused or slowed.
        /// </summary>
        private float nextCatalog;

        internal Configuration Settings { get; private set; }
        internal PersistentState State { get; private set; }
        internal Localization Text { get; private set; }
        internal Catalog Catalog { get; private set; }
        internal InventoryTracker Tracker { get; private set; }
        internal AimEngine Aim { get; private set; }

        /// <summary>
        /// The order matters: Localization and the tracker need Settings, and the tracker also
        /// needs Catalog and State. A registration failure is logged but not rethrown, so the aim
        /// engine and tracker still run without the menu.
        /// </summary>
        private void Awake()
        {
            Settings = new Configuration(Config);
            Text = new Localization(Settings);
            State = new PersistentState(Settings.DataDir, Logger);
            Catalog = new Catalog();
            Tracker = new InventoryTracker(Catalog, Settings, State);
            buildEsp = new BuildEsp(Tracker, Logger); buildEsp.Install();
            Aim = new AimEngine(Settings, State, Logger); Aim.Install();
            sections = new MenuSection[] { new AimTab(this), new BuildsTab(this) };
            try
            {
                AeroltAPI.RegisterSection(new WorkbenchSection(sections));
            }
            catch (Exception failure)
            {
                Logger.LogError("Could not register AeroLTPlus: " + failure.GetBaseException().Message);
            }
            SceneManager.activeSceneChanged += OnSceneChange;
            Logger.LogInfo("AeroltPlus " + Version + " | Aerolt Extension API | Camera hook " + (Aim.Installed ? "ready" : "unavailable"));
        }

        private void Update()
        {
            // Skips every frame if Awake never reached the point where Aim is created.
            if (Aim == null) return;
            // Tracker work waits until the game reports that loading has finished.
            if (!trackerFault && RoR2Application.loadFinished)
            {
                try
                {
                    // Refreshes the catalog at most once per unscaled second, while Tick runs
                    // every frame.
                    if (Time.unscaledTime >= nextCatalog) { nextCatalog = Time.unscaledTime + 1f; Catalog.Refresh(); }
                    Tracker.Tick();
                }
                catch (Exception failure)
                {
                    // Reset clears any partial tracker state, and the flag keeps the same failure
                    // from being logged every frame.
                    trackerFault = true; Tracker.Reset();
                    Logger.LogWarning("Item tracker paused: " + failure.GetBaseException().Message);
                }
            }
            // The aim engine ticks every frame whatever the tracker's state.
            Aim.Tick();
            // A section that throws is hidden so it stops ticking; the other sections keep
            // running.
            if (AeroltAPI.MenuOpen)
                foreach (var section in sections)
                    if (section.Visible)
                        try { section.Tick(); } catch (Exception failure) { section.Hide(); Logger.LogWarning(section.Title + ": " + failure.GetBaseException().Message); }
        }

        private void OnGUI()
        {
            // OnGUI runs for several event types each frame; drawing only on Repaint draws the
            // overlay once per frame.
            if (Event.current.type != EventType.Repaint || Aim == null) return;
            Aim.Draw();
        }

        /// <summary>
        /// Let other code check whether the tracker is running and whether the build ESP was
        /// installed.
        /// </summary>
        internal bool TrackerReady => !trackerFault;
        internal bool BuildEspReady => buildEsp.Installed;

        internal void LogReport() => Logger.LogInfo(Aim.Report);

        /// <summary>
        /// Clears per-scene aim state and tracked inventory whenever the active scene changes.
        /// </summary>
        private void OnSceneChange(Scene previous, Scene current) { Aim.ResetScene(); Tracker.Reset(); }

        /// <summary>
        /// Unsubscribes first so a scene change during teardown cannot reach disposed objects; the
        /// null-conditional calls cover an Awake that stopped partway.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChange;
            if (sections != null) foreach (var section in sections) section.Dispose();
            Aim?.Dispose(); buildEsp?.Dispose(); Tracker?.Reset(); Catalog?.Dispose();
        }
    }
}
