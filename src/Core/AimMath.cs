/*
 * Float helpers for steering aim. They clamp settings, turn a full field-of-view angle into a cone
 * cosine or an on-screen ring radius, and move the aim by one frame's step. They also rank
 * targets, where lower scores win, and solve the lead time for a moving target.
 */
using System;

namespace AeroLTPlus.Core;

internal static class AimMath
{
    internal static float Bound(float value, float min, float max, float fallback) =>
        float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Clamp(value, min, max);

    /// <summary>
    /// Halves the full angle and converts it to radians in one step, so 10 degrees gives cos 5° ≈
    /// 0.996.
    /// </summary>
    internal static float ConeCos(float fullDegrees) => MathF.Cos(fullDegrees * MathF.PI / 360f);

    /// <summary>
    /// The ratio of half-angle tangents gives the ring's share of the half-height. For example, a
    /// 10° ring on a 60° camera is 0.0875 / 0.577 ≈ 0.15 of height / 2.
    /// </summary>
    internal static float RingRadius(float height, float fullDegrees, float cameraVerticalFov) =>
        height * .5f * MathF.Tan(fullDegrees * MathF.PI / 360f) /
        MathF.Tan(cameraVerticalFov * MathF.PI / 360f);

    /// <summary>
    /// Moves at the capped speed while the remaining error exceeds maximum/rate, then closes the
    /// rest exponentially; roll is the time spent capped. With default options and error 10:
    /// adjusted is 9.88, maximum 8.05, rate ≈ 0.885 and roll ≈ 0.097, so a 0.016 s frame steps
    /// 0.129 at the capped speed.
    /// </summary>
    internal static float Step(float error, AimOptions options, float delta)
    {
        var effect = options.Strength * .01f;
        if (error <= options.DeadZone || effect <= 0 || delta <= 0) return 0;
        var adjusted = error - options.DeadZone;
        var maximum = options.MaxSpeed * effect;
        var rate = effect / options.Smoothing;
        var roll = MathF.Max(0, (adjusted - maximum / rate) / maximum);
        var rolling = maximum * MathF.Min(delta, roll);
        var arrival = (adjusted - rolling) * (1 - MathF.Exp(-rate * MathF.Max(0, delta - roll)));
        return Math.Clamp(rolling + arrival, 0, adjusted);
    }

    internal static float Rank(Priority priority, float normalizedAngle, float normalizedDistance,
        float health, bool elite, bool boss) => priority switch
        {
            Priority.Distance => normalizedDistance + normalizedAngle * .04f,
            Priority.Elite => (elite ? 0 : 1) + normalizedAngle,
            Priority.Boss => (boss ? 0 : 1) + normalizedAngle,
            Priority.LowestHealth => health / (health + 100) + normalizedAngle * .025f,
            _ => normalizedAngle + normalizedDistance * .025f
        };

    /// <summary>
    /// With Lock off, every call allows a switch. Otherwise the challenger must beat the incumbent
    /// by SwitchMargin: 0.5 against 0.7 with margin 0.18 switches, since 0.68 &lt; 0.7.
    /// </summary>
    internal static bool SwitchTo(float challenger, float incumbent, AimOptions options) =>
        !options.Lock || (options.Switch && challenger + options.SwitchMargin < incumbent);

    /// <summary>
    /// Solves |offset + velocity·t| = speed·t as a quadratic in t and returns the earliest positive
    /// time within lifetime, or 0 when there is none. When the two speeds are nearly equal it falls
    /// back to the linear case, which has a solution only when the target is closing in.
    /// </summary>
    internal static float Intercept(float distanceSquared, float offsetDotVelocity,
        float velocitySquared, float projectileSpeed, float lifetime)
    {
        var a = velocitySquared - projectileSpeed * projectileSpeed;
        var b = 2 * offsetDotVelocity;
        if (MathF.Abs(a) < .0001f) return CheckTime(b < 0 ? -distanceSquared / b : 0, lifetime);
        var discriminant = b * b - 4 * a * distanceSquared;
        if (discriminant < 0) return 0;
        var root = MathF.Sqrt(discriminant);
        var first = (-b - root) / (2 * a);
        var second = (-b + root) / (2 * a);
        return CheckTime(first > 0 && (second <= 0 || first < second) ? first : second, lifetime);
    }

    private static float CheckTime(float time, float lifetime) =>
        time > 0 && time <= lifetime ? time : 0;
}
