/*
 * Drives the aim assist end to end through a Host that owns a World, and each test builds its own
 * Host in a using block so that it starts fresh. Settings are changed by finding captioned
 * controls on the Aerolt menu page. Page applies those edits between a menu-open step and a
 * menu-close step. Each test then steps frames and checks the status text, view angles, overlay
 * string, log or patch state. Key presses go through the static Input.pressed and Input.held sets
 * before a step.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AeroLTPlus.Core;
using Aerolt.API;
using Example;
using UnityEngine;
using Xunit;

namespace AeroLTPlus.Tests
{
    /// <summary>The aim assist in play, driven through the page and the world as a player would.</summary>
    public class AimTests
    {
        /// <summary>Opens the menu for a frame, applies the page edits given, then closes it for a frame.</summary>
        internal static void Page(World world, params Action[] edits)
        {
            AeroltAPI.OpenMenu(); world.Step();
            foreach (var edit in edits) edit();
            AeroltAPI.CloseMenu(); world.Step();
        }

        /// <summary>
        /// Returns a deferred action rather than toggling at once, so the toggle runs inside Page
        /// while the menu is open.
        /// </summary>
        internal static Action Tick(World world, string caption) => () => world.Toggle(world.Find(caption));
        /// <summary>
        /// Picks option 1 on the mode control that currently reads "&lt;During attack&gt;"; after
        /// this runs, the same control is found as "&lt;Always&gt;", as the first test shows.
        /// </summary>
        internal static Action Always(World world) => () => world.Pick(world.Find("<During attack>"), 1);

        /// <summary>
        /// Takes capture group 1 of the first match and parses it with the invariant culture, so
        /// "960.5" reads the same in every locale. If nothing matches, the group value is empty and
        /// float.Parse throws a FormatException.
        /// </summary>
        internal static float Number(string text, string pattern) =>
            float.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void EachGateSetsItsPhaseAndAnOpenWayTurnsTheView()
        {
            using var host = new Host(); var world = host.World;
            Assert.Equal("Off", world.AimStatus);
            Page(world, Tick(world, "Enable Aim Assist"));
            Assert.Equal("Waiting for an attack", world.AimStatus);
            // In the default during-attack mode, a frame with the primary attack held switches the
            // status to Correcting with a rate in degrees per second.
            world.Attack("primary"); world.Step();
            Assert.Matches(@"^Correcting · [\d.]+°/s$", world.AimStatus);
            // The attack is released first, so the turn measured over the next ten frames comes
            // from the always mode alone.
            world.Attack("off");
            Page(world, Always(world));
            float yaw = world.View.pitchYaw.yaw;
            world.Step(10);
            Assert.True(world.View.pitchYaw.yaw > yaw, "the view turns toward the Lemurian on the right");

            // Sets one blocker, steps, and checks its status phrase. It then clears the blocker
            // and checks that correction resumes, so a gate that never lets go fails at the second
            // assertion. frames defaults to 1.
            void Gate(string expected, Action on, Action off, int frames = 1)
            {
                on(); world.Step(frames); Assert.Equal(expected, world.AimStatus);
                off(); world.Step(frames); Assert.StartsWith("Correcting", world.AimStatus);
            }
            Gate("Paused in menus", AeroltAPI.OpenMenu, AeroltAPI.CloseMenu);
            Gate("Interacting", () => world.Body.inputBank.interact.down = true, () => world.Body.inputBank.interact.down = false);
            Gate("Camera controlled by the game", () => world.SetVehicle("on"), () => world.SetVehicle("off"));
            Gate("Paused while sprinting", () => world.Body.isSprinting = true, () => world.Body.isSprinting = false);
            Gate("Scope exit or reload", () => world.SetReload(true), () => world.SetReload(false));
            Gate("In co-op, Aim+ is available to the host.", () => world.SetLobby("client"), () => world.SetLobby("solo"));
            Gate("Turn on host access for Aim+ in private co-op.", () => world.SetLobby("private"), () => world.SetLobby("solo"));
            // Private host access removes the private-lobby gate, but a public lobby still blocks;
            // each consenting lobby kind in the loop must clear it again.
            Page(world, Tick(world, "Allow on consenting private co-op host"));
            // The lobby type is read again after a quarter second, so each kind gets a few frames.
            foreach (var kind in new[] { "private", "friends", "invite" })
                Gate("Co-op hosts need a private or friends-only lobby for Aim+.", () => world.SetLobby("public"), () => world.SetLobby(kind), 20);

            // This tick turns the profile allowance off, which gives the disabled status. The next
            // Page ticks it back on and sets strength to 0, which gives the next blocker.
            Page(world, Tick(world, "Allow assist for this profile"));
            Assert.Equal("Disabled by preset or scope settings", world.AimStatus);
            // Find gives the index of the caption, so adding 1 addresses the input field that
            // follows it.
            Page(world, Tick(world, "Allow assist for this profile"), () => world.Type(world.Find("Aim strength") + 1, "0"));
            Assert.Equal("Strength is 0%", world.AimStatus);
            // Index 2 on the mode control selects a hold-key mode, so the status asks for LeftAlt
            // until that key is in Input.held.
            Page(world, () => world.Type(world.Find("Aim strength") + 1, "23"), () => world.Pick(world.Find("<Always>"), 2));
            Assert.Equal("Hold LeftAlt", world.AimStatus);
            Input.held.Add(KeyCode.LeftAlt); world.Step();
            Assert.StartsWith("Correcting", world.AimStatus);
        }

        [Fact]
        public void OverlayDrawsTheRingCentredOnTheViewAndASquareOrAWeakPointDiamond()
        {
            using var host = new Host(); var world = host.World;
            world.SetSurvivor("Railgunner");
            Page(world, Tick(world, "Enable Aim Assist"), Tick(world, "Show Aim+ circle"), Tick(world, "Target marker"), Always(world));
            var overlay = world.Overlay;
            float radius = AimMath.RingRadius(Screen.height, host.Plugin.State.Presets.Current.Global.Fov, world.Rig.sceneCam.fieldOfView);
            // 960 and 540 are half the screen width and height used here, so the ring sits on the
            // view centre.
            Assert.Contains("ring centre (960, 540)", overlay);
            // The measured ring is wider by half its line.
            Assert.InRange(Number(overlay, @"radius ([\d.]+)") - radius, 0f, 1.5f);
            // An x value starting with 98 puts the marked Lemurian to the right of the centre at
            // 960.
            Assert.Contains("square marker at (98", overlay);
            Assert.EndsWith("#52D6FFFF", overlay);

            // Looking at the Golem's weak point through the heavy scope.
            world.SetView(-8.5f, -2.3f); world.SetScope("heavy"); world.Step();
            Assert.Matches(@"diamond marker at \(95\d[.\d]*, 54\d[.\d]*\) #FFA83DFF$", world.Overlay);
            AeroltAPI.OpenMenu(); world.Step();
            // Opening the menu empties the overlay from the next step on.
            Assert.Equal("overlay: nothing", world.Overlay);
        }

        [Fact]
        public void QuickToggleSwitchesAimInPlayAndThePageFollowsButNotWhileTheNetworkBlocks()
        {
            using var host = new Host(); var world = host.World;
            var enabled = host.Plugin.Settings.EnableAim;
            Page(world, Tick(world, "Enable Aim Assist"), Always(world));
            // F8 is the quick-toggle key before any rebind, and one press flips EnableAim off.
            Input.pressed.Add(KeyCode.F8); world.Step();
            Assert.False(enabled.Value);
            Assert.Equal("Off", world.AimStatus);
            world.Step(20);
            AeroltAPI.OpenMenu(); world.Step();
            // Index Find - 1 is the checkbox in front of the caption; "[ ] " shows that the page
            // has picked up the key's change.
            Assert.Equal("[ ] Enable Aim Assist", World.Caption(world.Controls()[world.Find("Enable Aim Assist") - 1]));
            // After rebinding to F9, a later F8 press leaves the setting untouched.
            world.Type(world.Find("Quick toggle") + 1, "F9");
            AeroltAPI.CloseMenu(); world.Step();
            Input.pressed.Add(KeyCode.F8); world.Step();
            Assert.False(enabled.Value);
            Input.pressed.Add(KeyCode.F9); world.Step();
            Assert.True(enabled.Value);
            Assert.StartsWith("Correcting", world.AimStatus);
            // As a co-op client the F9 press is ignored, so the setting stays true.
            world.SetLobby("client"); world.Step();
            Input.pressed.Add(KeyCode.F9); world.Step();
            Assert.True(enabled.Value);
        }

        [Fact]
        public void AeroltsAimbotIsHeldOffTheOwnBodyOnlyWhileAimIsOn()
        {
            using var host = new Host(); var world = host.World;
            var own = world.PlayerAimbot; var other = world.EnemyAimbot;
            world.Step();
            int updates = own.updates, fixedUpdates = own.fixedUpdates, others = other.updates;
            Assert.NotNull(own.TargetDirection);
            Page(world, Tick(world, "Enable Aim Assist"));
            world.Step(3);
            // Page steps twice and Step(3) three more times, five frames in all. The enemy aimbot
            // ran on all five. The player's aimbot ran only on the first, which came before the
            // tick took effect, and its target direction is now cleared.
            Assert.Equal((updates + 1, fixedUpdates + 1), (own.updates, own.fixedUpdates));
            Assert.Null(own.TargetDirection);
            Assert.Equal(others + 5, other.updates);
            // Turning aim off lets the player's aimbot run again on the next frame, so updates
            // reach +2 and a target direction is set again.
            Input.pressed.Add(KeyCode.F8); world.Step();
            Assert.Equal(updates + 2, own.updates);
            Assert.NotNull(own.TargetDirection);
        }

        [Fact]
        public void DiagnosticsCountFramesAndRailgunnerShotsAndTheButtonLogsTheReport()
        {
            using var host = new Host(); var world = host.World;
            world.SetSurvivor("Railgunner");
            Page(world, Tick(world, "Enable Aim Assist"), Tick(world, "Collect diagnostics"), Always(world));
            world.SetScope("heavy"); world.Step(3);
            world.SetScope("light"); world.Step(2);
            world.Snipe(true); world.Snipe(false);
            AeroltAPI.OpenMenu(); world.Step();
            world.Click(world.Find("Log diagnostic summary"));
            // n=7 counts Page's closing step, 3 heavy-scope steps, 2 light-scope steps and the
            // menu-open step. activeFrames=6 leaves out that Interface frame. The two Snipe calls
            // give sniperShots=2, and only the first counts a weak hit.
            Assert.Matches(@"\[Info   : AeroltPlus\] Aim\+ n=7 avg=[\d.]+ ms peak=[\d.]+ ms; hookFrames=7; activeFrames=6; corrections=[1-6]; phase=Interface; "
                + "railHeavy=3; railLight=2; sniperShots=2; gameWeakHits=1", host.Log.ToString());
        }

        [Fact]
        public void SceneChangeDropsTheLockAndQuittingStopsTheCorrection()
        {
            using var host = new Host(); var world = host.World;
            Page(world, Tick(world, "Enable Aim Assist"), Tick(world, "Target marker"), Tick(world, "Allow switching while locked"), Always(world),
                () => world.Type(world.Find("FOV (full") + 1, "30"));
            world.SetView(-6f, 0f); world.Step();
            Assert.True(Number(world.Overlay, @"marker at \(([\d.]+),") > 960, "the lock stays on the Lemurian");
            // The status reads Unavailable right after the scene load, before any step. The next
            // step takes the Golem left of centre, which shows that the old lock was dropped.
            world.LoadScene("Stage2");
            Assert.Equal("Unavailable", world.AimStatus);
            world.Step();
            Assert.True(Number(world.Overlay, @"marker at \(([\d.]+),") < 960, "the Golem nearer the crosshair is taken");

            // After quitting, ten frames leave the yaw unchanged. No prefix remains on the look
            // method either; GetPatchInfo gives null for an unpatched method, hence the empty
            // fallback.
            world.Quit();
            float yaw = world.View.pitchYaw.yaw;
            world.Step(10);
            Assert.Equal(yaw, world.View.pitchYaw.yaw);
            var look = HarmonyLib.AccessTools.Method(typeof(RoR2.CameraModes.CameraModePlayerBasic), "ApplyLookInputInternal");
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(look)?.Prefixes ?? []);
        }
    }
}
