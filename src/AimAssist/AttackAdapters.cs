/*
 * Reads what the local player is attacking with. Bind follows the viewed body and names it as the
 * survivor catalog does. Read takes the skill slot from the skill buttons held on the player's
 * actions, its SkillDef from the body's skill locator and its kind from a small table of skills,
 * and reads the Railgunner's scope and reload states. Observe remembers the speed and lifetime of
 * constant-speed projectiles the body fires for the skill in use, and Lead uses them to aim ahead
 * of a moving target.
 */
using System;
using System.Collections.Generic;
using AeroLTPlus.Core;
using EntityStates;
using EntityStates.Railgunner.Reload;
using EntityStates.Railgunner.Scope;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace AeroLTPlus.AimAssist
{
    internal sealed class AttackAdapters
    {
        /// <summary>
        /// Skills by SkillDef name that do not fire a projectile.
        /// </summary>
        private static readonly Dictionary<string, AttackKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
        {
            ["FirePistol"] = AttackKind.HitScan, ["FireShotgun"] = AttackKind.HitScan, ["FireSnipeHeavy"] = AttackKind.HitScan,
            ["FireSnipeLight"] = AttackKind.HitScan, ["Barrage"] = AttackKind.HitScan,
            ["FireFlamethrower"] = AttackKind.Beam, ["FireBeam"] = AttackKind.Beam,
            ["ArrowRain"] = AttackKind.ArrowRain,
            ["FireSeekingArrow"] = AttackKind.Guided, ["FireMissiles"] = AttackKind.Guided,
            ["SwingFist"] = AttackKind.Melee, ["ChargeFist"] = AttackKind.Melee, ["Slash"] = AttackKind.Melee
        };
        private readonly Dictionary<SkillDef, (float speed, float lifetime)> shots = new();
        private CharacterBody bound;
        private SkillDef skill;

        internal string BodyId { get; private set; }

        internal void Bind(CharacterBody body)
        {
            if (ReferenceEquals(body, bound)) return;
            bound = body;
            skill = null;
            shots.Clear();
            BodyId = body ? SurvivorCatalog.FindSurvivorDefFromBody(body.gameObject)?.bodyPrefab.name ?? body.name : null;
        }

        internal AttackContext Read(CharacterBody body, Rewired.Player player, bool airship)
        {
            var slot = player.GetButton(RewiredConsts.Action.PrimarySkill) ? SkillSlot.Primary
                : player.GetButton(RewiredConsts.Action.SecondarySkill) ? SkillSlot.Secondary
                : player.GetButton(RewiredConsts.Action.UtilitySkill) ? SkillSlot.Utility
                : player.GetButton(RewiredConsts.Action.SpecialSkill) ? SkillSlot.Special : SkillSlot.General;
            // The airship's own weapon fires along the camera ray whichever button is held.
            if (airship)
            {
                skill = null;
                return new AttackContext(AttackKind.HitScan, slot, null, slot != SkillSlot.General);
            }
            var locator = body.skillLocator;
            var generic = !locator ? null : slot switch
            {
                SkillSlot.Primary => locator.primary,
                SkillSlot.Secondary => locator.secondary,
                SkillSlot.Utility => locator.utility,
                SkillSlot.Special => locator.special,
                _ => null
            };
            skill = generic ? generic.skillDef : null;

            var rail = RailPhase.None;
            bool blocked = false;
            foreach (var machine in body.GetComponents<EntityStateMachine>())
            {
                switch (machine.state)
                {
                    case Reloading: blocked = true; break;
                    case BaseWindUp: rail = RailPhase.Pausing; break;
                    case BaseWindDown: rail = RailPhase.Pausing; blocked = true; break;
                    case ActiveScopeHeavy: rail = RailPhase.Heavy; break;
                    case ActiveScopeLight: rail = RailPhase.Light; break;
                }
            }
            var kind = rail != RailPhase.None ? AttackKind.HitScan
                : skill && Kinds.TryGetValue(skill.skillName ?? "", out var known) ? known : AttackKind.Projectile;
            bool active = slot != SkillSlot.General || rail is RailPhase.Light or RailPhase.Heavy;
            return new AttackContext(kind, slot, skill, active, rail, blocked);
        }

        /// <summary>
        /// Keeps the speed of shots the bound body fires for the skill in use, when the projectile
        /// flies at a constant speed.
        /// </summary>
        internal void Observe(in FireProjectileInfo info)
        {
            if (!bound || !skill || info.owner != bound.gameObject || !info.projectilePrefab) return;
            var simple = info.projectilePrefab.GetComponent<ProjectileSimple>();
            if (!simple || simple.enableVelocityOverLifetime) return;
            float speed = info.useSpeedOverride ? info.speedOverride : simple.desiredForwardSpeed;
            if (speed > 0) shots[skill] = (speed, simple.lifetime);
        }

        /// <summary>
        /// Where a shot of the skill in use, fired from origin, meets the moving target; point when
        /// no speed was observed, the target stands still or no interception is possible.
        /// </summary>
        internal Vector3 Lead(UnityEngine.Object target, Vector3 point, Vector3 origin)
        {
            if (!skill || !shots.TryGetValue(skill, out var shot) || target is not CharacterBody body || !body.characterMotor) return point;
            var velocity = body.characterMotor.velocity;
            if (velocity.sqrMagnitude < .0001f) return point;
            var offset = point - origin;
            float time = AimMath.Intercept(offset.sqrMagnitude, Vector3.Dot(offset, velocity), velocity.sqrMagnitude, shot.speed, shot.lifetime);
            return time > 0 ? point + velocity * time : point;
        }
    }
}
