/*
 * Finds the point the aim turns toward. Find ranks the hurtboxes of living enemies inside the cone
 * and range with AimMath.Rank, keeps the best few, and walks their bodies from the best score
 * down: each body offers the point its options ask for (its centre, the hurtbox nearest the view
 * ray or its weak point), and a point counts only when a line cast reaches it, within the pass's
 * budget of casts. A locked body is kept while it stays valid, unless AimMath.SwitchTo lets a
 * better one take over. ConstrainLead keeps a led point inside the same cone and range.
 */
using System.Collections.Generic;
using System.Linq;
using AeroLTPlus.Core;
using RoR2;
using UnityEngine;

namespace AeroLTPlus.AimAssist
{
    internal sealed class TargetFinder
    {
        private readonly List<(float score, HurtBox box, CharacterBody body)> ranked = new();
        private CharacterBody locked;
        /// <summary>
        /// Line-of-sight casts left in the current pass.
        /// </summary>
        private int casts;

        /// <summary>
        /// The locked body; null (and so false) when there is none.
        /// </summary>
        internal Object Target => locked;
        internal bool Weak { get; private set; }
        internal bool HadCandidates { get; private set; }

        internal void Clear()
        {
            locked = null;
            Weak = false;
        }

        internal bool Find(CharacterBody view, Vector3 origin, Vector3 forward, AimOptions options, WeakMode weak,
            float distance, int candidates, int rays, bool whole, bool fromBody, out Vector3 point)
        {
            point = default;
            ranked.Clear();
            casts = rays;
            float cone = AimMath.ConeCos(options.Fov);
            float half = Mathf.Max(options.Fov * .5f, .0001f);
            var team = view.teamComponent ? view.teamComponent.teamIndex : TeamIndex.None;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == view || !body.healthComponent || !body.healthComponent.alive || !body.hurtBoxGroup) continue;
                if (body.teamComponent && body.teamComponent.teamIndex == team) continue;
                foreach (var box in body.hurtBoxGroup.hurtBoxes)
                {
                    if (!box) continue;
                    var offset = box.transform.position - origin;
                    float range = offset.magnitude;
                    if (range <= .0001f || range > distance || Vector3.Dot(offset / range, forward) < cone) continue;
                    ranked.Add((AimMath.Rank(options.Priority, Vector3.Angle(forward, offset) / half, range / distance,
                        body.healthComponent.health, body.isElite, body.isBoss), box, body));
                }
            }
            HadCandidates = ranked.Count > 0;
            var kept = ranked.OrderBy(zone => zone.score).Take(candidates).ToList();
            // Bodies in the order of their best zone; the zones of each stay in rank order.
            var bodies = kept.GroupBy(zone => zone.body).ToList();

            var origins = fromBody && view.inputBank ? new[] { origin, view.inputBank.aimOrigin } : new[] { origin };
            (bool found, float score, Vector3 at, bool weak) incumbent = default;
            var lockedZones = options.Lock ? bodies.FirstOrDefault(zones => zones.Key == locked) : null;
            if (lockedZones != null) incumbent = Choose(view, lockedZones.Key, lockedZones.ToList(), origin, forward, options, weak, whole, origins);

            foreach (var zones in bodies)
            {
                if (zones.Key == lockedZones?.Key)
                {
                    if (incumbent.found) break;
                    continue;
                }
                var challenger = Choose(view, zones.Key, zones.ToList(), origin, forward, options, weak, whole, origins);
                if (!challenger.found) continue;
                if (!incumbent.found || AimMath.SwitchTo(challenger.score, incumbent.score, options))
                {
                    locked = zones.Key;
                    incumbent = challenger;
                }
                break;
            }
            if (!incumbent.found)
            {
                Clear();
                return false;
            }
            point = incumbent.at;
            Weak = incumbent.weak;
            return true;
        }

        /// <summary>
        /// The point a body offers under the options and weak-point rule, with the body's best
        /// score; found is false when no allowed point of it can be seen.
        /// </summary>
        private (bool found, float score, Vector3 at, bool weak) Choose(CharacterBody view, CharacterBody body,
            List<(float score, HurtBox box, CharacterBody body)> zones, Vector3 origin, Vector3 forward, AimOptions options,
            WeakMode weak, bool whole, Vector3[] origins)
        {
            float score = zones[0].score;
            if (weak != WeakMode.Any)
            {
                foreach (var zone in zones)
                    if (zone.box.isSniperTarget && Visible(view, body, zone.box.transform.position, options, origins))
                        return (true, score, zone.box.transform.position, true);
                if (weak == WeakMode.Required) return default;
            }
            if (options.Point == TargetPoint.BodyCenter && whole)
                return Visible(view, body, body.corePosition, options, origins) ? (true, score, body.corePosition, false) : default;
            // The ordinary choice: the hurtbox nearest the view ray.
            foreach (var zone in zones.Where(zone => !zone.box.isSniperTarget)
                .OrderBy(zone => Vector3.Angle(forward, zone.box.transform.position - origin)))
                if (Visible(view, body, zone.box.transform.position, options, origins))
                    return (true, score, zone.box.transform.position, false);
            return default;
        }

        /// <summary>
        /// True when every origin's line reaches the target before any level geometry or other
        /// actor; the viewer's own colliders are passed through. Each cast uses up the budget.
        /// </summary>
        private bool Visible(CharacterBody view, CharacterBody target, Vector3 point, AimOptions options, Vector3[] origins)
        {
            if (!options.Visibility) return true;
            foreach (var from in origins)
            {
                if (casts <= 0) return false;
                casts--;
                var line = point - from;
                float length = line.magnitude;
                foreach (var hit in Physics.RaycastAll(from, line, length + .01f).OrderBy(hit => hit.distance))
                {
                    var owner = hit.collider.gameObject.GetComponentInParent<CharacterBody>();
                    if (owner == view) continue;
                    if (owner != target) return false;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns lead when it lies inside the cone and within range; otherwise the farthest
        /// point from point toward lead that still does. A point outside them is returned as is.
        /// </summary>
        internal Vector3 ConstrainLead(Vector3 origin, Vector3 forward, Vector3 point, Vector3 lead, AimOptions options)
        {
            float cone = AimMath.ConeCos(options.Fov);
            bool Inside(Vector3 at)
            {
                var offset = at - origin;
                float range = offset.magnitude;
                return range > .0001f && range <= options.Distance && Vector3.Dot(offset / range, forward) >= cone;
            }
            if (Inside(lead)) return lead;
            if (!Inside(point)) return point;
            float low = 0, high = 1;
            for (int step = 0; step < 16; step++)
            {
                float middle = (low + high) * .5f;
                if (Inside(Vector3.Lerp(point, lead, middle))) low = middle; else high = middle;
            }
            return Vector3.Lerp(point, lead, low);
        }
    }
}
