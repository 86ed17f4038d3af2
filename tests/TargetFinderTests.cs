/*
 * Exercises the aim assist's target search against the example world's enemies. The first test
 * steps frames through the host until the aim status reports acquisition. The rest call
 * TargetFinder directly through the Find helper, which fills in every budget and rule not under
 * test. They cover candidate filtering and priority, line-of-sight budgets and origins, the choice
 * between weak point and body centre, and the lock margin. The finder keeps Target, HadCandidates
 * and Weak after each call, so the tests read them straight after Find.
 */
using AeroLTPlus.AimAssist;
using AeroLTPlus.Core;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace AeroLTPlus.Tests
{
    /// <summary>The target search: through Plugin once, then its rules on the example's bodies.</summary>
    public class TargetFinderTests
    {
        /// <summary>
        /// Defaults are any weak point, range 100, 28 candidates, 26 rays, whole body, and an
        /// origin at zero that is not the body. Forward is normalized, so a caller may pass a
        /// target's position as the direction toward it.
        /// </summary>
        static bool Find(TargetFinder finder, World world, AimOptions options, Vector3 forward, out Vector3 point, WeakMode weak = WeakMode.Any,
            float distance = 100, int candidates = 28, int rays = 26, bool whole = true, bool fromBody = false, Vector3 origin = default) =>
            finder.Find(world.Body, origin, forward.normalized, options, weak, distance, candidates, rays, whole, fromBody, out point);

        /// <summary>
        /// A positive yaw turns toward +x, so Yaw(-6) looks slightly toward -x.
        /// </summary>
        static Vector3 Yaw(float degrees) => Quaternion.Euler(0, degrees, 0) * Vector3.forward;

        [Fact]
        public void SteppingFramesTurnsTheCameraOntoTheTargetUntilItIsAcquired()
        {
            using var host = new Host(); var world = host.World;
            AimTests.Page(world, AimTests.Tick(world, "Enable Aim Assist"), AimTests.Always(world));
            // At most 1000 frames are stepped, so an aim that never settles fails the assert below
            // instead of looping forever.
            for (int frame = 0; frame < 1000 && world.AimStatus != "Target acquired"; frame++) world.Step();
            Assert.Equal("Target acquired", world.AimStatus);
            // The Lemurian at (1, 0, 30): the last steps, near the 0.12° dead zone, are too small to count.
            Assert.InRange(world.View.pitchYaw.yaw, Mathf.Atan2(1, 30) * Mathf.Rad2Deg - .2f, Mathf.Atan2(1, 30) * Mathf.Rad2Deg);
        }

        [Fact]
        public void CandidatesAreLivingEnemiesInTheConeAndRangeRankedByPriority()
        {
            using var host = new Host(); var world = host.World; var finder = new TargetFinder();
            var (lemurian, golem, wisp, queen) = (world.Enemies[0], world.Enemies[1], world.Enemies[2], world.Enemies[3]);
            world.Place(queen, new Vector3(-3, 0, 50));
            var wide = new AimOptions { Fov = 40, Lock = false };
            // Each priority must pick a different enemy from the same scene, which shows the
            // ranking follows the mode rather than a fixed order.
            foreach (var (priority, expected) in new[] { (Priority.Crosshair, lemurian), (Priority.Boss, queen), (Priority.Distance, wisp) })
            {
                wide.Priority = priority;
                Assert.True(Find(finder, world, wide, Vector3.forward, out var point));
                // The priority is in both tuples, so a failure message names the mode that chose
                // wrong.
                Assert.Equal((priority, expected.corePosition), (priority, point));
            }
            // Priority is still Distance after the loop, so removing the wisp by zero health hands
            // the choice to the Lemurian.
            wisp.healthComponent.health = 0;
            Assert.True(Find(finder, world, wide, Vector3.forward, out var next));
            Assert.Equal(lemurian.corePosition, next);
            // Putting the Lemurian on the player team removes it as well, which leaves the Golem.
            lemurian.teamComponent.teamIndex = TeamIndex.Player;
            Assert.True(Find(finder, world, wide, Vector3.forward, out next));
            Assert.Equal(golem.corePosition, next);

            // At range 20 nothing qualifies, and a false HadCandidates shows the cone and range
            // filter rejected everyone, not the line of sight.
            Assert.False(Find(finder, world, wide, Vector3.forward, out _, distance: 20));
            Assert.False(finder.HadCandidates);
            Assert.False(Find(finder, world, new AimOptions(), Vector3.right, out _));
            Assert.False(finder.HadCandidates);

            // A lead stays inside the cone and range, pulled back toward the point.
            var cone = new AimOptions { Fov = 10 };
            var at = new Vector3(0, 0, 30);
            // (1, 0, 30) is about 1.9° off the axis, inside half of the 10° cone, so the lead is
            // returned unchanged.
            Assert.Equal(new Vector3(1, 0, 30), finder.ConstrainLead(Vector3.zero, Vector3.forward, at, new Vector3(1, 0, 30), cone));
            // (10, 0, 30) is about 18.4° off, so it is moved back toward the point until it sits
            // just inside 5°.
            var pulled = finder.ConstrainLead(Vector3.zero, Vector3.forward, at, new Vector3(10, 0, 30), cone);
            Assert.InRange(Vector3.Angle(Vector3.forward, pulled), 4.95f, 5f);
            // A lead at z 130 along the axis is pulled back to just under range 100.
            Assert.InRange(finder.ConstrainLead(Vector3.zero, Vector3.forward, new Vector3(0, 0, 90), new Vector3(0, 0, 130), cone).z, 99.9f, 100f);
            // Looking along +x puts even the point 90° outside the cone, so the lead is dropped
            // and the point comes back.
            Assert.Equal(at, finder.ConstrainLead(Vector3.zero, Vector3.right, at, new Vector3(10, 0, 30), cone));
        }

        [Fact]
        public void ALineMustReachTheTargetFromEachOriginWithinTheCastAndCandidateBudgets()
        {
            using var host = new Host(); var world = host.World; var finder = new TargetFinder();
            var (lemurian, golem) = (world.Enemies[0], world.Enemies[1]);
            // The Lemurian stands behind the wall; the Golem, a little to the side, does not.
            world.Place(lemurian, new Vector3(-40, 0, 60)); world.Place(golem, new Vector3(-24, 0, 48));
            var options = new AimOptions { Fov = 20, Lock = false };
            var forward = lemurian.corePosition;
            // A single ray is spent on the Lemurian, which is blocked, yet HadCandidates shows
            // both targets were in the cone.
            Assert.False(Find(finder, world, options, forward, out _, rays: 1));
            Assert.True(finder.HadCandidates);
            // With one candidate only the blocked Lemurian is tried.
            Assert.False(Find(finder, world, options, forward, out _, candidates: 1));
            // A second ray reaches the Golem, about 7° further round.
            Assert.True(Find(finder, world, options, forward, out var point, rays: 2));
            Assert.Equal(golem.corePosition, point);
            // Without the visibility rule no line is cast, so the Lemurian wins with one ray.
            options.Visibility = false;
            Assert.True(Find(finder, world, options, forward, out point, rays: 1));
            Assert.Equal(lemurian.corePosition, point);

            // From the side the line passes the wall; from the body it does not.
            var side = new Vector3(-10, 0, 0); var narrow = new AimOptions { Lock = false };
            // The direction is the Lemurian minus the side origin, so the view still points
            // straight at it.
            Assert.True(Find(finder, world, narrow, forward - side, out _, origin: side));
            Assert.False(Find(finder, world, narrow, forward - side, out _, fromBody: true, origin: side));
        }

        [Fact]
        public void WeakPointModesAndTheWholeBodyRuleChooseThePoint()
        {
            using var host = new Host(); var world = host.World; var finder = new TargetFinder();
            var (lemurian, golem) = (world.Enemies[0], world.Enemies[1]);
            var weakPoint = golem.hurtBoxGroup.hurtBoxes[1].transform.position;
            var options = new AimOptions { Lock = false };
            // Each row is a mode, the point it must choose and whether the finder flags that point
            // as weak.
            foreach (var (mode, expected, weak) in new[] { (WeakMode.Any, golem.corePosition, false), (WeakMode.PreferWeakPoints, weakPoint, true), (WeakMode.Required, weakPoint, true) })
            {
                Assert.True(Find(finder, world, options, golem.corePosition, out var point, mode));
                Assert.Equal((mode, expected, weak), (mode, point, finder.Weak));
            }
            // The Lemurian has no weak point.
            Assert.True(Find(finder, world, options, lemurian.corePosition, out var plain, WeakMode.PreferWeakPoints));
            Assert.Equal((lemurian.corePosition, false), (plain, finder.Weak));
            // Required fails on a body with no weak point, but HadCandidates stays true because a
            // candidate was found.
            Assert.False(Find(finder, world, options, lemurian.corePosition, out _, WeakMode.Required));
            Assert.True(finder.HadCandidates);

            // Raising the hurt box half a unit separates its position from corePosition, so the
            // two assertions below can tell which point was taken.
            var box = lemurian.hurtBoxGroup.hurtBoxes[0].transform; box.position += Vector3.up * .5f;
            options.Point = TargetPoint.BodyCenter;
            Assert.True(Find(finder, world, options, lemurian.corePosition, out var centre));
            Assert.Equal(lemurian.corePosition, centre);
            Assert.True(Find(finder, world, options, lemurian.corePosition, out var zone, whole: false));
            Assert.Equal(box.position, zone);
        }

        [Fact]
        public void ALockHoldsUntilAChallengerBeatsItByTheMarginAndOnlyWhileSwitchingIsAllowed()
        {
            using var host = new Host(); var world = host.World; var finder = new TargetFinder();
            var (lemurian, golem) = (world.Enemies[0], world.Enemies[1]);
            // The Queen is moved to 300, beyond range 100, so she takes no part in the lock
            // contest.
            world.Place(world.Enemies[3], new Vector3(0, 0, 300));
            var options = new AimOptions { Fov = 40 };
            // The helper captures finder and options, so the lock and any option change carry into
            // the next call.
            Vector3 Taken(float yaw)
            {
                Assert.True(Find(finder, world, options, Yaw(yaw), out var point));
                return point;
            }
            Assert.Equal(lemurian.corePosition, Taken(0));
            // At -4.5° the Golem ranks better by about 0.12, less than the 0.18 margin; at -6° by 0.27.
            Assert.Equal(lemurian.corePosition, Taken(-4.5f));
            Assert.Equal(golem.corePosition, Taken(-6));
            Assert.Same(golem, finder.Target);
            // With switching off, the lock keeps the Golem even when looking straight at the
            // Lemurian.
            options.Switch = false;
            Assert.Equal(golem.corePosition, Taken(0));
            // Clear drops the lock, so the crosshair ranking picks the Lemurian again.
            finder.Clear();
            Assert.Equal(lemurian.corePosition, Taken(0));
            options.Lock = false;
            // With Lock off there is no margin, and the Golem's small lead at -4.5° is enough.
            Assert.Equal(golem.corePosition, Taken(-4.5f));
        }
    }
}
