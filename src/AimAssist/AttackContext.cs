/*
 * Holds what the current attack is for one aim frame: its kind, skill slot and skill, whether it
 * is active or blocked, and its rail phase.
 */
using AeroLTPlus.Core;
using RoR2.Skills;

namespace AeroLTPlus.AimAssist
{
    internal readonly struct AttackContext
    {
        internal readonly AttackKind Kind;
        internal readonly SkillSlot Slot;
        internal readonly SkillDef Skill;
        internal readonly RailPhase Rail;
        internal readonly bool Active, Blocked;
        /// <summary>
        /// Pausing, light and heavy rail phases count as scoped.
        /// </summary>
        internal bool Scoped => Rail == RailPhase.Pausing
            || Rail == RailPhase.Light || Rail == RailPhase.Heavy;
        /// <summary>
        /// These kinds fire along the camera ray, so their targets are tested from the camera.
        /// </summary>
        internal bool CameraRay => Kind == AttackKind.HitScan || Kind == AttackKind.Beam
            || Kind == AttackKind.ArrowRain || Kind == AttackKind.Guided;

        internal AttackContext(AttackKind kind, SkillSlot slot, SkillDef skill, bool active,
            RailPhase rail = RailPhase.None, bool blocked = false)
        {
            Kind = kind;
            Slot = slot;
            Skill = skill;
            Active = active;
            Rail = rail;
            Blocked = blocked;
        }
    }

    /// <summary>
    /// How a skill delivers its hit; anything not listed fires a projectile.
    /// </summary>
    internal enum AttackKind { Projectile, HitScan, Beam, ArrowRain, Guided, Melee }

    /// <summary>
    /// The Railgunner scope: Pausing while it goes up or down, then Light or Heavy.
    /// </summary>
    internal enum RailPhase { None, Pausing, Light, Heavy }
}
