/*
 * Holds the aim settings saved with each preset and works out which settings apply at a given
 * moment. A preset library holds at least three presets and an active index. Each preset has
 * global options, scope options and per-survivor overrides keyed by survivor and skill slot.
 * Resolve picks the most specific override, copies it and layers the scope settings onto the copy.
 * The Validate methods run after loading: they throw on structural faults and repair out-of-range
 * numbers and enum values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace AeroLTPlus.Core;

/// <summary>
/// The menus cast their list index straight to these enums, so the member order is fixed.
/// </summary>
internal enum SkillSlot { General, Primary, Secondary, Utility, Special }
internal enum Activation { Always, HoldKey, Attacking }
internal enum Priority { Crosshair, Distance, Elite, Boss, LowestHealth }
internal enum TargetPoint { BodyCenter, NearestHurtBox, WeakPoint }
internal enum WeakMode { Required, PreferWeakPoints, Any }

[DataContract]
internal sealed class AimOptions
{
    [DataMember] public bool Enabled = true;
    [DataMember] public float Strength = 23f, Smoothing = .26f, Fov = 5f, Distance = 100f;
    [DataMember] public float MaxSpeed = 35f, DeadZone = .12f, SwitchMargin = .18f;
    [DataMember] public Activation Activation = Activation.Attacking;
    [DataMember] public Priority Priority;
    [DataMember] public TargetPoint Point = TargetPoint.NearestHurtBox;
    [DataMember] public bool Lock = true, Switch = true, Visibility = true, Prediction = true, WhileSprinting;

    /// <summary>
    /// A shallow copy is enough because every field is a value type, so callers can change the
    /// result without touching the stored preset.
    /// </summary>
    internal AimOptions Copy() => (AimOptions)MemberwiseClone();

    /// <summary>
    /// Non-finite values fall back to the field's default and finite ones are clamped, so Strength
    /// 250 becomes 100 while NaN becomes 23. Enum numbers from JSON that name no defined member are
    /// reset.
    /// </summary>
    internal void Validate()
    {
        Strength = AimMath.Bound(Strength, 0, 100, 23);
        Smoothing = AimMath.Bound(Smoothing, .015f, 1.5f, .26f);
        Fov = AimMath.Bound(Fov, .5f, 90, 5);
        Distance = AimMath.Bound(Distance, 2, 400, 100);
        MaxSpeed = AimMath.Bound(MaxSpeed, 1, 360, 35);
        DeadZone = AimMath.Bound(DeadZone, 0, 3, .12f);
        SwitchMargin = AimMath.Bound(SwitchMargin, 0, 1, .18f);
        if (!Enum.IsDefined(typeof(Activation), Activation)) Activation = Activation.Attacking;
        if (!Enum.IsDefined(typeof(Priority), Priority)) Priority = Priority.Crosshair;
        if (!Enum.IsDefined(typeof(TargetPoint), Point)) Point = TargetPoint.NearestHurtBox;
    }
}

[DataContract]
internal sealed class ScopeOptions
{
    [DataMember] public bool Enabled = true;
    [DataMember] public bool Override;
    [DataMember] public float Strength = 32, Smoothing = .22f, Fov = 5, Distance = 180;
    [DataMember] public WeakMode Weak = WeakMode.PreferWeakPoints;

    internal void Validate()
    {
        Strength = AimMath.Bound(Strength, 0, 100, 32);
        Smoothing = AimMath.Bound(Smoothing, .015f, 1.5f, .22f);
        Fov = AimMath.Bound(Fov, .5f, 90, 5);
        Distance = AimMath.Bound(Distance, 2, 400, 180);
        if (!Enum.IsDefined(typeof(WeakMode), Weak)) Weak = WeakMode.PreferWeakPoints;
    }

    /// <summary>
    /// Enabled is combined with AND, so a disabled scope turns aim off while scoped even without
    /// Override. Only the four listed values are replaced; MaxSpeed, DeadZone and the rest keep
    /// their resolved values.
    /// </summary>
    internal void Apply(AimOptions effective)
    {
        effective.Enabled &= Enabled;
        if (!Override) return;
        effective.Strength = Strength;
        effective.Smoothing = Smoothing;
        effective.Fov = Fov;
        effective.Distance = Distance;
    }
}

[DataContract]
internal sealed class AimPreset
{
    [DataMember] public string Name;
    [DataMember] public AimOptions Global;
    [DataMember] public ScopeOptions Scope;
    [DataMember] public Dictionary<string, AimOptions> Overrides =
        new(StringComparer.Ordinal);

    internal static AimPreset Default(int index) => index switch
    {
        1 => new AimPreset
        {
            Name = "Balanced",
            Global = new AimOptions { Strength = 52, Fov = 10, Smoothing = .16f, MaxSpeed = 85, Distance = 135 },
            Scope = new ScopeOptions { Override = true, Strength = 57, Fov = 7, Smoothing = .16f, Distance = 200 }
        },
        2 => new AimPreset
        {
            Name = "Strong Assist",
            Global = new AimOptions { Strength = 85, Fov = 17, Smoothing = .085f, MaxSpeed = 155, Distance = 160 },
            Scope = new ScopeOptions { Override = true, Strength = 86, Fov = 10, Smoothing = .1f, Distance = 240 }
        },
        _ => new AimPreset { Name = "Soft Assist", Global = new(), Scope = new() }
    };

    /// <summary>
    /// Precedence runs Global, then the survivor's General override, then the survivor's slot
    /// override, and the last match wins. The scope layer is applied to the copy, so stored options
    /// never change.
    /// </summary>
    internal AimOptions Resolve(string survivor, SkillSlot slot, bool scoped = false)
    {
        var effective = Global;
        if (!string.IsNullOrEmpty(survivor))
        {
            if (Overrides.TryGetValue(Key(survivor, SkillSlot.General), out var body)) effective = body;
            if (slot != SkillSlot.General && Overrides.TryGetValue(Key(survivor, slot), out var skill)) effective = skill;
        }
        var result = effective.Copy();
        if (scoped) Scope.Apply(result);
        return result;
    }

    /// <summary>
    /// Keys join the body string and the enum name, as in "Body/General". Lookups are ordinal, so
    /// they are case-sensitive.
    /// </summary>
    internal static string Key(string body, SkillSlot slot) => $"{body}/{slot}";

    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 60) throw new InvalidDataException("Preset name must have 1–60 characters.");
        // Data contract deserialization skips field initializers, so members missing from the JSON
        // arrive null and are rebuilt here before their own checks.
        Global ??= new();
        Scope ??= new();
        Overrides ??= new(StringComparer.Ordinal);
        if (Overrides.Count > 512) throw new InvalidDataException("Too many character overrides.");
        Global.Validate();
        Scope.Validate();
        foreach (var value in Overrides.Values)
        {
            if (value == null) throw new InvalidDataException("Invalid character override.");
            value.Validate();
        }
    }
}

[DataContract]
internal sealed class AimPresets
{
    internal const int Maximum = 24;
    [DataMember] public int Version = 1, Active;
    [DataMember] public List<AimPreset> Entries =
    [AimPreset.Default(0), AimPreset.Default(1), AimPreset.Default(2)];

    internal AimPreset Current => Entries[Active];

    internal void Validate()
    {
        // Fewer than three entries is rejected, which matches the three defaults. An out-of-range
        // Active is clamped rather than rejected, so Current always stays indexable.
        if (Version != 1 || Entries == null || Entries.Count is < 3 or > Maximum)
            throw new InvalidDataException("Invalid aim preset library.");
        Active = Math.Clamp(Active, 0, Entries.Count - 1);
        foreach (var entry in Entries)
        {
            if (entry == null) throw new InvalidDataException("Invalid aim preset.");
            entry.Validate();
        }
    }
}
