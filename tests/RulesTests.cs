/*
 * Unit tests run without the world. They cover build parsing, upgrade and export, the JSON shape
 * check, file writes, preset resolution, option validation, the aim step, intercept and switch
 * maths, and loading and saving persistent state. The state test swaps the console writer to read
 * what the log source prints. It restores the writer and deletes the folder even when a check
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using AeroLTPlus.Core;
using BepInEx.Logging;
using Xunit;

namespace AeroLTPlus.Tests
{
    public class RulesTests
    {
        const string Row = "{\"itemId\":\"Syringe\",\"targetCount\":1}";

        /// <summary>
        /// Wraps the item rows in a document; head replaces the version and name when a test needs
        /// other values.
        /// </summary>
        static string Build(string items, string head = "\"schemaVersion\":1,\"name\":\"B\"") => $"{{{head},\"items\":[{items}]}}";

        /// <summary>
        /// Makes count rows with distinct ids I0, I1 and so on; alternatives is spliced into each
        /// row object as extra JSON.
        /// </summary>
        static string Rows(int count, string alternatives = null) => string.Join(",", Enumerable.Range(0, count)
            .Select(index => $"{{\"itemId\":\"I{index}\",\"targetCount\":1{alternatives}}}"));

        static string TempFolder() => Path.Combine(Path.GetTempPath(), "aeroltplus-rules-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each case breaks one rule: a quoted version, items as an object, a row that is an array,
        /// a quoted count, a null alternative, version 2, a blank name, a goal of 10000, an unknown
        /// priority, an id with a leading space, an alternative matching another row's id in other
        /// case, and an alternative equal to its own id.
        /// </summary>
        [Theory]
        [InlineData("{\"schemaVersion\":\"1\",\"name\":\"B\",\"items\":[]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":{}}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[[]]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\"Syringe\",\"targetCount\":\"2\"}]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\"Syringe\",\"targetCount\":1,\"alternatives\":[null]}]}")]
        [InlineData("{\"schemaVersion\":2,\"name\":\"B\",\"items\":[]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\" \",\"items\":[]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\"Syringe\",\"targetCount\":10000}]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\"Syringe\",\"targetCount\":1,\"priority\":\"urgent\"}]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\" Syringe\",\"targetCount\":1}]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\"Syringe\",\"targetCount\":1},{\"itemId\":\"Hoof\",\"targetCount\":1,\"alternatives\":[\"syringe\"]}]}")]
        [InlineData("{\"schemaVersion\":1,\"name\":\"B\",\"items\":[{\"itemId\":\"Syringe\",\"targetCount\":1,\"alternatives\":[\"Syringe\"]}]}")]
        public void ParseRefusesWrongTypesVersionsValuesAndDuplicateIds(string json)
            => Assert.Throws<InvalidDataException>(() => BuildSpec.Parse(json));

        [Fact]
        public void ParseHoldsTheRowAndAlternativeLimits()
        {
            // Exactly MaxRows passes and one more row throws; the alternatives limit is checked
            // the same way, and an 81-character name is refused.
            BuildSpec.Parse(Build(Rows(BuildSpec.MaxRows)));
            Assert.Throws<InvalidDataException>(() => BuildSpec.Parse(Build(Rows(BuildSpec.MaxRows + 1))));
            string Alternatives(int count) => ",\"alternatives\":[" + string.Join(",", Enumerable.Range(0, count).Select(index => $"\"A{index}\"")) + "]";
            BuildSpec.Parse(Build(Rows(1, Alternatives(BuildSpec.MaxAlternatives))));
            Assert.Throws<InvalidDataException>(() => BuildSpec.Parse(Build(Rows(1, Alternatives(BuildSpec.MaxAlternatives + 1)))));
            Assert.Throws<InvalidDataException>(() => BuildSpec.Parse(Build(Row, "\"schemaVersion\":1,\"name\":\"" + new string('n', 81) + "\"")));
            // The padding is valid whitespace, yet it alone fills the exchange limit, so the size
            // check applies to the raw text, whitespace included.
            Assert.Throws<InvalidDataException>(() => BuildSpec.Parse(new string(' ', JsonFiles.ExchangeLimit) + Build(Row)));
        }

        [Fact]
        public void VersionZeroIsUpgradedAndExportRoundTripsOnlyValidBuilds()
        {
            var build = BuildSpec.Parse(Build("{\"itemId\":\"Syringe\",\"targetCount\":0,\"alternatives\":[\"Hoof\"]},{\"itemId\":\"Clover\",\"targetCount\":2,\"priority\":\"high\",\"order\":3}",
                "\"schemaVersion\":0,\"name\":\"Old\",\"survivor\":\"\""));
            // Parsing upgrades the version 0 input to version 1. The empty survivor and the goal
            // of 0 become null, and the missing priority becomes normal.
            Assert.Equal(1, build.Version);
            Assert.Null(build.Survivor);
            Assert.Null(build.Items[0].Target);
            Assert.Equal("normal", build.Items[0].Priority);

            var copy = BuildSpec.Parse(build.Export());
            Assert.Equal(build.Export(), copy.Export());
            Assert.Equal(new[] { "Hoof" }, copy.Items[0].Alternatives);
            Assert.Equal((2, "high", 3), (copy.Items[1].Target.Value, copy.Items[1].Priority, copy.Items[1].Order.Value));

            // Export checks the build again, so a goal of 0 set on the upgraded copy makes it
            // throw.
            copy.Items[1].Target = 0;
            Assert.Throws<InvalidDataException>(() => copy.Export());
        }

        [Theory]
        [InlineData("{\"a\":1,\"b\":[true,false,null,-1.5e3,\"\\u00e9\"]}", true)]
        [InlineData("{\"a\":1,\"a\":2}", false)]
        [InlineData("{\"a\":1,\"\\u0061\":2}", false)]
        [InlineData("{\"a\":{\"b\":1},\"c\":{\"b\":1}}", true)]
        [InlineData("{} {}", false)]
        [InlineData("1 2", false)]
        [InlineData("[1],", false)]
        [InlineData("{\"a\":01}", false)]
        [InlineData("\"tab\there\"", false)]
        [InlineData("[1", false)]
        public void JsonShapeAcceptsOneWellFormedDocumentOnly(string json, bool valid)
        {
            var error = Record.Exception(() => JsonShape.Validate(json));
            if (valid) Assert.Null(error); else Assert.IsType<InvalidDataException>(error);
        }

        [Fact]
        public void JsonShapeCapsNestingAt24Containers()
        {
            // Twenty-three nested arrays pass, and twenty-four throw.
            JsonShape.Validate(new string('[', 23) + "1" + new string(']', 23));
            Assert.Throws<InvalidDataException>(() => JsonShape.Validate(new string('[', 24) + "1" + new string(']', 24)));
        }

        [Fact]
        public void WriteKeepsAnExistingFileUnlessAskedToOverwrite()
        {
            var folder = TempFolder();
            var path = Path.Combine(folder, "sub", "build.json");
            try
            {
                // The sub folder does not exist yet, so the first write also creates it.
                JsonFiles.Write(path, "{\"first\":1}", false);
                Assert.ThrowsAny<IOException>(() => JsonFiles.Write(path, "{\"second\":2}", false));
                Assert.Equal("{\"first\":1}", File.ReadAllText(path));
                JsonFiles.Write(path, "{\"third\":3}", true);
                Assert.Equal("{\"third\":3}", JsonFiles.Read(path, JsonFiles.LibraryLimit));
                // Only build.json remains in the folder, so overwriting leaves no side file
                // behind.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ResolvePicksGlobalThenSurvivorThenSlotAndLayersTheScope()
        {
            var preset = AimPreset.Default(0);
            preset.Overrides[AimPreset.Key("CommandoBody", SkillSlot.General)] = new AimOptions { Strength = 40 };
            preset.Overrides[AimPreset.Key("CommandoBody", SkillSlot.Primary)] = new AimOptions { Strength = 60 };
            // No survivor, or a survivor without overrides, resolves to the global strength of 23.
            // Commando's General override covers any slot without its own, and the Primary
            // override wins over it.
            Assert.Equal(23, preset.Resolve(null, SkillSlot.Primary).Strength);
            Assert.Equal(23, preset.Resolve("LoaderBody", SkillSlot.Primary).Strength);
            Assert.Equal(40, preset.Resolve("CommandoBody", SkillSlot.Secondary).Strength);
            Assert.Equal(60, preset.Resolve("CommandoBody", SkillSlot.Primary).Strength);

            // Asking for the scope changes nothing until the scope has its own override. Once it
            // has, its values replace all five resolved numbers, while the stored slot override
            // keeps its 60.
            Assert.Equal(60, preset.Resolve("CommandoBody", SkillSlot.Primary, true).Strength);
            preset.Scope.Override = true;
            var scoped = preset.Resolve("CommandoBody", SkillSlot.Primary, true);
            Assert.Equal((32f, .22f, 5f, 180f, 35f), (scoped.Strength, scoped.Smoothing, scoped.Fov, scoped.Distance, scoped.MaxSpeed));
            Assert.Equal(60, preset.Overrides["CommandoBody/Primary"].Strength);
            preset.Scope.Enabled = false;
            preset.Scope.Override = false;
            // Scope.Enabled takes effect even with Override off, and resolving leaves
            // Global.Enabled as it was.
            Assert.False(preset.Resolve(null, SkillSlot.General, true).Enabled);
            Assert.True(preset.Global.Enabled);
        }

        [Fact]
        public void OptionsValidateReplacesNonFiniteValuesAndClampsTheRest()
        {
            var options = new AimOptions
            {
                Strength = float.NaN, Smoothing = float.PositiveInfinity, Fov = 0, Distance = 1000, MaxSpeed = -5, DeadZone = 9, SwitchMargin = float.NegativeInfinity,
                Activation = (Activation)7, Priority = (Priority)9, Point = (TargetPoint)(-1)
            };
            options.Validate();
            // The non-finite strength and smoothing fall back to 23 and .26, and the
            // negative-infinity margin becomes .18. The finite values are clamped: Fov 0 up to .5,
            // distance 1000 down to 400, -5 up to 1 and 9 down to 3. Enum values out of range
            // reset.
            Assert.Equal((23f, .26f, .5f, 400f, 1f, 3f, .18f), (options.Strength, options.Smoothing, options.Fov, options.Distance, options.MaxSpeed, options.DeadZone, options.SwitchMargin));
            Assert.Equal((Activation.Attacking, Priority.Crosshair, TargetPoint.NearestHurtBox), (options.Activation, options.Priority, options.Point));
            // A finite 250 is clamped to 100 rather than reset, and a valid enum value is kept.
            var valid = new AimOptions { Strength = 250, Priority = Priority.Boss };
            valid.Validate();
            Assert.Equal((100f, Priority.Boss), (valid.Strength, valid.Priority));
        }

        [Fact]
        public void StepMovesAtTheCappedSpeedAndStopsInsideTheDeadZone()
        {
            var options = new AimOptions();
            // Far from the target, the step is capped at max speed times the strength fraction
            // times the frame time: 35 × .23 × .016 ≈ .129.
            Assert.Equal(35 * .23f * .016f, AimMath.Step(10, options, .016f), 4);
            // A long frame cannot overshoot; the step stops at the edge of the dead zone.
            Assert.Equal(10 - options.DeadZone, AimMath.Step(10, options, 100), 4);
            // Near the target, the step follows exponential smoothing, .38 × (1 − e^(−(.23/.26) ×
            // .016)), with .26 the default smoothing.
            Assert.Equal(.38f * (1 - MathF.Exp(-.23f / .26f * .016f)), AimMath.Step(.5f, options, .016f), 5);
            // Nothing moves at the dead zone itself, in a zero-length frame or at zero strength.
            Assert.Equal(0, AimMath.Step(options.DeadZone, options, .016f));
            Assert.Equal(0, AimMath.Step(10, options, 0));
            Assert.Equal(0, AimMath.Step(10, new AimOptions { Strength = 0 }, .016f));
        }

        /// <summary>
        /// The time t solves distanceSquared + 2 × dot × t + velocitySquared × t² = speed² × t²,
        /// and 0 means no answer within the lifetime. For the crossing case, 100 + 100t² = 400t²
        /// gives t = √(1/3) ≈ .577. When closing, 100 − 400t = 0 gives .25. When leaving, t comes
        /// out negative, so the answer is 0.
        /// </summary>
        [Theory]
        [InlineData(100f, 0f, 0f, 20f, 2f, .5f)]        // a still target 10 m away
        [InlineData(100f, 0f, 0f, 20f, .4f, 0f)]        // out of the projectile's lifetime
        [InlineData(100f, -200f, 400f, 20f, 2f, .25f)]  // closing at the projectile's own speed
        [InlineData(100f, 200f, 400f, 20f, 2f, 0f)]     // leaving at the projectile's own speed
        [InlineData(100f, 300f, 900f, 20f, 2f, 0f)]     // leaving faster than the projectile
        [InlineData(100f, 0f, 100f, 20f, 2f, .5773503f)] // crossing at 10 m/s
        public void InterceptGivesTheEarliestTimeWithinTheLifetime(float distanceSquared, float dot, float velocitySquared, float speed, float lifetime, float expected)
            => Assert.Equal(expected, AimMath.Intercept(distanceSquared, dot, velocitySquared, speed, lifetime), 4);

        [Fact]
        public void SwitchToNeedsTheMarginWhileLocked()
        {
            var options = new AimOptions();
            // With default options, a gap of .2 between the two values switches and a gap of .1
            // does not. With Switch off nothing switches, and with Lock off even .9 against .1
            // switches.
            Assert.True(AimMath.SwitchTo(.5f, .7f, options));
            Assert.False(AimMath.SwitchTo(.6f, .7f, options));
            Assert.False(AimMath.SwitchTo(.1f, .7f, new AimOptions { Switch = false }));
            Assert.True(AimMath.SwitchTo(.9f, .1f, new AimOptions { Lock = false }));
        }

        [Fact]
        public void BrokenBuildsFileIsReportedKeptAndBlocksSavingWhileAGoodOneRoundTrips()
        {
            var folder = TempFolder();
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "builds.json");
                File.WriteAllText(file, "{ broken");
                var broken = new PersistentState(folder, new ManualLogSource("AeroltPlus"));
                // The broken file leaves an error that names it, a warning printed through the log
                // source and an empty library. There is no aim error, because the aim file does
                // not exist.
                Assert.StartsWith("builds.json: ", broken.BuildsError);
                Assert.Contains("[Warning: AeroltPlus] builds.json: ", log.ToString());
                Assert.Null(broken.AimError);
                Assert.Empty(broken.Builds.Builds);
                // While the error stands, an update throws and the broken text stays on disk.
                Assert.Throws<InvalidDataException>(() => broken.UpdateBuilds(library => library.Add(new BuildSpec(), true)));
                Assert.Equal("{ broken", File.ReadAllText(file));

                File.Delete(file);
                var state = new PersistentState(folder, new ManualLogSource("AeroltPlus"));
                // After the file is removed, a fresh state saves a build and picks preset 2, and a
                // third state loads both back.
                state.UpdateBuilds(library => library.Add(BuildSpec.Parse(Build(Row)), true));
                state.UpdateAim(presets => presets.Active = 2);
                var again = new PersistentState(folder, new ManualLogSource("AeroltPlus"));
                Assert.Null(again.BuildsError);
                Assert.Equal(state.Builds.ActiveId, again.Builds.ActiveId);
                Assert.Equal(state.Builds.Active.Export(), again.Builds.Active.Export());
                Assert.Equal("Strong Assist", again.Presets.Current.Name);
            }
            finally
            {
                Console.SetOut(console);
                Directory.Delete(folder, true);
            }
        }
    }
}
