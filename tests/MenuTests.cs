/*
 * Checks the aim settings page. Typed values are checked, then saved at once to aim-presets.json
 * or to the plug-in's settings, and read back on restart. Per-survivor and per-slot overrides
 * start as copies of what they inherit. A broken preset file is reported and left untouched.
 */
using System.IO;
using System.Linq;
using Aerolt.API;
using AeroLTPlus.Core;
using UnityEngine;
using Xunit;

namespace AeroLTPlus.Tests
{
    public class MenuTests
    {
        /// <summary>Types into the field that follows the label with this caption.</summary>
        static void Type(Host host, string label, string text) => host.World.Type(host.World.Find(label) + 1, text);

        [Fact]
        public void APresetValueChangedOnThePageIsSavedAndReadAtTheNextStart()
        {
            using var host = new Host();
            AeroltAPI.OpenMenu();
            Type(host, "Aim strength", "40");
            // No save button is pressed; typing the value alone writes the file.
            Assert.Contains("\"Strength\": 40", File.ReadAllText(host.DataFile("aim-presets.json")));
            host.Restart();
            Assert.Equal(40, host.Plugin.State.Presets.Current.Global.Strength);
        }

        [Fact]
        public void FieldsRefuseOutOfRangeBadKeysAndBadColoursAndReadCommas()
        {
            using var host = new Host();
            var settings = host.Plugin.Settings;
            AeroltAPI.OpenMenu();
            Type(host, "Aim strength", "150");
            Assert.Contains("Enter 0–100.", host.World.Menu());
            // The refused 150 leaves the default strength of 23.
            Assert.Equal(23, host.Plugin.State.Presets.Current.Global.Strength);
            // A comma is read as the decimal point.
            Type(host, "Smoothing", "1,5");
            Assert.Equal(1.5f, host.Plugin.State.Presets.Current.Global.Smoothing);
            Type(host, "Candidate budget", "65");
            Assert.Contains("Enter an integer from 8 to 64.", host.World.Menu());
            Assert.Equal(28, settings.AimCandidates.Value);

            Type(host, "Quick toggle", "Banana");
            Assert.Contains("Enter a key such as LeftAlt, F8 or None.", host.World.Menu());
            Assert.Equal(KeyCode.F8, settings.QuickToggle.Value);
            // Key names are trimmed and matched regardless of case.
            Type(host, "Quick toggle", " f9 ");
            Assert.Equal(KeyCode.F9, settings.QuickToggle.Value);

            // Five hex digits fit neither accepted form, so the colour stays at its default.
            Type(host, "Aim color", "#12345");
            Assert.Contains("Enter #RRGGBB or #RRGGBBAA.", host.World.Menu());
            Assert.Equal(new Color(.32f, .84f, 1f), settings.AimColor.Value);
            Type(host, "Aim color", "#FF000080");
            Assert.Equal("FF000080", ColorUtility.ToHtmlStringRGBA(settings.AimColor.Value));

            host.World.Click(host.World.Find("(Copy preset)"));
            Type(host, "Preset name", " ");
            Assert.Contains("Preset name must have 1–60 characters.", host.World.Menu());
            Assert.Contains("Soft Assist copy", File.ReadAllText(host.DataFile("aim-presets.json")));
            while (host.Plugin.State.Presets.Entries.Count < AimPresets.Maximum) host.World.Click(host.World.Find("(Copy preset)"));
            // Once the list holds the maximum number of presets, one more copy is refused and the
            // count stays put.
            host.World.Click(host.World.Find("(Copy preset)"));
            Assert.Contains("Preset limit reached.", host.World.Menu());
            Assert.Equal(AimPresets.Maximum, host.Plugin.State.Presets.Entries.Count);
        }

        [Fact]
        public void AnOverrideStartsFromWhatItInheritsEditsOnlyItselfAndIsDroppedWhenTurnedOff()
        {
            using var host = new Host();
            AeroltAPI.OpenMenu();
            var world = host.World;
            AimPreset Preset() => host.Plugin.State.Presets.Current;
            Type(host, "Aim strength", "40");
            world.Pick(world.Find("<Global default>"), 2);
            // Option 2 picks the Commando entry. Turning its override on copies the inherited
            // global strength of 40 into CommandoBody/General.
            world.Toggle(world.Find("Override inherited settings"));
            Assert.Equal(40, Preset().Overrides["CommandoBody/General"].Strength);
            Type(host, "Aim strength", "60");
            world.Pick(world.Find("<All skills>"), 2);
            Assert.Contains("This slot uses the preset it inherits.", world.Menu());
            // The Primary override starts from the 60 it inherits from the Commando override, and
            // the global 40 stays as it was.
            world.Toggle(world.Find("Override inherited settings"));
            Assert.Equal(60, Preset().Overrides["CommandoBody/Primary"].Strength);
            Assert.Equal(40, Preset().Global.Strength);

            // Turning the Primary override off removes its entry, and Resolve falls back to the
            // Commando value.
            world.Toggle(world.Find("Override inherited settings"));
            Assert.Equal(["CommandoBody/General"], Preset().Overrides.Keys.ToArray());
            Assert.Equal(60, Preset().Resolve("CommandoBody", SkillSlot.Primary).Strength);
        }

        [Fact]
        public void ABrokenPresetFileIsShownOnThePageKeepsAimUnavailableAndIsLeftAsItWas()
        {
            using var host = new Host();
            var file = host.DataFile("aim-presets.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"Version\": 1, \"Entries\": [");
            host.Restart();
            // Aim is switched on after the restart, so the Unavailable status comes from the
            // broken file and not from aim being off.
            host.Plugin.Settings.EnableAim.Value = true;
            host.World.Step();
            Assert.Equal("Unavailable", host.World.AimStatus);
            AeroltAPI.OpenMenu();
            Type(host, "Aim strength", "40");
            Assert.Contains("aim-presets.json: ", host.World.Menu());
            // The edit is not written over the broken file.
            Assert.Equal("{\"Version\": 1, \"Entries\": [", File.ReadAllText(file));
        }
    }
}
