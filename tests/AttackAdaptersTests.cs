/*
 * Checks how the held attack is read and how observed shots turn into lead. The first test runs
 * the plug-in in the example world and measures, in pixels, how far the target marker sits from a
 * moving enemy. The other tests drive AttackAdapters directly: they bind it to a body, read the
 * held slot, observe fired projectiles and ask for lead. Lead uses only shots from the bound body
 * for the skill last read.
 */
using AeroLTPlus.AimAssist;
using AeroLTPlus.Core;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace AeroLTPlus.Tests
{
    /// <summary>What the player attacks with: the lead through Plugin, then the reading and observing rules.</summary>
    public class AttackAdaptersTests
    {
        [Fact]
        public void AfterOneProjectileIsFiredAMovingTargetIsAimedAheadOfItself()
        {
            using var host = new Host(); var world = host.World; var lemurian = world.Enemies[0];
            AimTests.Page(world, AimTests.Tick(world, "Enable Aim Assist"), AimTests.Tick(world, "Target marker"),
                () => world.Type(world.Find("FOV (full") + 1, "30"));
            // The other enemy is moved out to 300 m, while the lemurian sits 30 m ahead and walks
            // sideways at 4 m/s.
            world.Place(world.Enemies[3], new Vector3(0, 0, 300));
            world.Place(lemurian, new Vector3(0, 0, 30), new Vector3(4, 0, 0));
            world.Attack("secondary"); world.Step();
            // Pixels between the marker's x, parsed from the overlay text, and the lemurian's
            // projected centre, positive when the marker is further right.
            float Ahead() => AimTests.Number(world.Overlay, @"marker at \(([\d.]+),") - world.Rig.sceneCam.WorldToScreenPoint(lemurian.corePosition).x;
            // No shot has been observed yet, so there is no lead and the marker stays within a
            // pixel of the target.
            Assert.InRange(Ahead(), -1f, 1f);
            Assert.True(world.Fire()); world.Step();
            // About 2 m ahead at 30 m, some 60 pixels.
            Assert.InRange(Ahead(), 50f, 70f);
        }

        [Fact]
        public void ReadTakesTheHeldSlotItsSkillAndTheSkillsKind()
        {
            using var host = new Host(); var world = host.World; var adapters = new AttackAdapters();
            // Sets the slot and binds again before each read, so the survivor change further down
            // is picked up.
            AttackContext Read(string slot, bool airship = false)
            {
                world.Attack(slot); adapters.Bind(world.Body);
                return adapters.Read(world.Body, world.User.inputPlayer, airship);
            }
            var idle = Read("off");
            // With nothing held, the read falls back to the General slot: inactive, with no skill
            // and of the Projectile kind.
            Assert.Equal((SkillSlot.General, false, AttackKind.Projectile, null), (idle.Slot, idle.Active, idle.Kind, idle.Skill));
            var pistol = Read("primary");
            Assert.Equal((SkillSlot.Primary, true, "FirePistol", AttackKind.HitScan), (pistol.Slot, pistol.Active, pistol.Skill.skillName, pistol.Kind));
            Assert.Equal((SkillSlot.Secondary, AttackKind.Projectile), (Read("secondary").Slot, Read("secondary").Kind));
            // The airship flag overrides the held secondary and gives an inactive hit-scan read
            // with no skill.
            var airship = Read("secondary", true);
            Assert.Equal((AttackKind.HitScan, true, null), (airship.Kind, airship.Active, airship.Skill));
            world.SetSurvivor("Loader");
            var fist = Read("utility");
            Assert.Equal(("LoaderBody", SkillSlot.Utility, "ChargeFist", AttackKind.Melee), (adapters.BodyId, fist.Slot, fist.Skill.skillName, fist.Kind));
        }

        [Fact]
        public void TheRailgunnerScopeSetsThePhaseAndLeavingItOrReloadingBlocks()
        {
            using var host = new Host(); var world = host.World; var adapters = new AttackAdapters();
            world.SetSurvivor("Railgunner"); adapters.Bind(world.Body);
            foreach (var (scope, reload, rail, active, blocked, kind) in new[]
            {
                ("up", false, RailPhase.Pausing, false, false, AttackKind.HitScan), ("heavy", false, RailPhase.Heavy, true, false, AttackKind.HitScan),
                ("light", false, RailPhase.Light, true, false, AttackKind.HitScan), ("down", false, RailPhase.Pausing, false, true, AttackKind.HitScan),
                ("off", true, RailPhase.None, false, true, AttackKind.Projectile)
            })
            {
                world.SetScope(scope); world.SetReload(reload);
                var attack = adapters.Read(world.Body, world.User.inputPlayer, false);
                // The scope name sits on both sides so that a failing row is named. Only the heavy
                // and light phases count as active, and lowering the scope or reloading blocks.
                Assert.Equal((scope, rail, active, blocked, kind), (scope, attack.Rail, attack.Active, attack.Blocked, attack.Kind));
            }
        }

        [Fact]
        public void ObserveKeepsOnlyConstantSpeedShotsOfTheBoundBodyForTheSkillInUse()
        {
            using var host = new Host(); var world = host.World; var adapters = new AttackAdapters();
            var lemurian = world.Enemies[0]; var point = lemurian.corePosition; var velocity = new Vector3(4, 0, 0);
            lemurian.characterMotor.velocity = velocity;
            adapters.Bind(world.Body);
            void Hold(string slot) { world.Attack(slot); adapters.Read(world.Body, world.User.inputPlayer, false); }
            // Builds a one-off prefab whose ProjectileSimple has the given speed, lifetime and
            // varying-speed flag; the speed override is used only when a value is passed.
            void Fire(GameObject owner, float speed, bool varying = false, float lifetime = 5, float? speedOverride = null)
            {
                var prefab = new GameObject("Shot"); var simple = prefab.AddComponent<ProjectileSimple>();
                simple.desiredForwardSpeed = speed; simple.enableVelocityOverLifetime = varying; simple.lifetime = lifetime;
                adapters.Observe(new FireProjectileInfo { owner = owner, projectilePrefab = prefab, speedOverride = speedOverride ?? 0, useSpeedOverride = speedOverride != null });
            }
            // With Vector3.zero as the last argument, the point itself is the offset, as in the
            // Intercept call below.
            Vector3 Lead() => adapters.Lead(lemurian, point, Vector3.zero);
            Hold("secondary");
            Fire(world.Enemies[1].gameObject, 60);
            Assert.Equal(point, Lead());
            Fire(world.Body.gameObject, 60, varying: true);
            Assert.Equal(point, Lead());
            // At 60 m/s the shot needs about half a second, longer than this one lives.
            Fire(world.Body.gameObject, 60, lifetime: .1f);
            Assert.Equal(point, Lead());

            // The override of 60 replaces the prefab's 10 m/s, and the 5 s lifetime covers the
            // flight, so lead appears.
            Fire(world.Body.gameObject, 10, speedOverride: 60);
            // About half a second of flight at 4 m/s puts the expected aim point some 2 m along
            // the target's path.
            float time = AimMath.Intercept(point.sqrMagnitude, Vector3.Dot(point, velocity), velocity.sqrMagnitude, 60, 5);
            Assert.InRange(time, .45f, .55f);
            Assert.Equal(point + velocity * time, Lead());
            // The kept shot belongs to the secondary, so reading the primary drops the lead.
            Hold("primary");
            Assert.Equal(point, Lead());
            Hold("secondary");
            lemurian.characterMotor.velocity = Vector3.zero;
            Assert.Equal(point, Lead());
        }
    }
}
