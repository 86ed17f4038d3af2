/*
 * Adds a steering correction to the player's look input each frame the camera applies it, using
 * Harmony prefixes on the game's basic player camera, on the AimbotBehavior updates and on
 * projectile firing. Install binds private camera fields and the pivot method by reflection, and
 * publishes the engine in a static slot that the static prefixes read. ApplyLook calls Correction,
 * which checks a chain of suspend conditions, refreshes cached per-skill options, asks
 * TargetFinder for a point and turns the camera toward it by a limited step. Tick and Draw run
 * outside the hook to keep the phase current and to draw the ring and marker, and StatusText and
 * Report expose that state.
 */
using System;
using Aerolt.Classes;
using AeroLTPlus.Compatibility;
using AeroLTPlus.Core;
using BepInEx.Logging;
using EntityStates.Railgunner.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.CameraModes;
using RoR2.Projectile;
using UnityEngine;

namespace AeroLTPlus.AimAssist
{
    internal sealed class AimEngine : IDisposable
    {
        /// <summary>
        /// The static prefixes have no instance of their own, so they read the engine from here; it
        /// is set before any patch is applied and cleared by Dispose.
        /// </summary>
        private static AimEngine instance;
        private readonly Configuration config;
        private readonly PersistentState state;
        private readonly ManualLogSource log;
        private readonly Harmony hooks = new Harmony("aeroltplus.ror2.aim");
        private readonly TargetFinder finder = new TargetFinder();
        private readonly AttackAdapters attacks = new AttackAdapters();
        private readonly Timing timing = new Timing();
        /// <summary>
        /// Field accessors into the camera's nested InstanceData, which the hook receives only as
        /// an object.
        /// </summary>
        private AccessTools.FieldRef<object, PitchYawPair> angles;
        private AccessTools.FieldRef<object, float> minPitch, maxPitch, cameraDistance;
        private AccessTools.FieldRef<AimbotBehavior, Vector3?> oldDirection;
        private PivotGetter pivot;
        private CharacterBody body;
        private SkillSlot slot;
        private bool scoped;
        private AimOptions options;
        private WeakMode weakMode;
        /// <summary>
        /// lastLookFrame starts at -10 so that Tick treats the look hook as idle until it has run;
        /// revision starts at -1 so the first Correction always resolves options.
        /// </summary>
        private int hookFrames, observedFrames, corrections, scopeHeavyFrames, scopeLightFrames, sniperShots, weakHits, revision = -1, lastLookFrame = -10;
        private Vector3 point;
        private Camera rigCamera;
        private AimPhase phase, lastGameplayPhase;
        /// <summary>
        /// Negative infinity keeps VisiblePhase from reporting a recent correction until one really
        /// happens.
        /// </summary>
        private float correctionRate, lastCorrectionTime = float.NegativeInfinity;
        private string blockReason;
        private bool failed;
        internal bool Installed { get; private set; }
        internal string Status { get; private set; }

        internal AimEngine(Configuration config, PersistentState state, ManualLogSource log)
        {
            this.config = config;
            this.state = state;
            this.log = log;
        }

        internal void Install()
        {
            // Each step renames the stage before it runs, so the warning in the catch names the
            // step that threw.
            var stage = "camera fields";
            try
            {
                var type = typeof(CameraModePlayerBasic);
                var data = AccessTools.Inner(type, "InstanceData") ?? throw new MissingMemberException("Camera InstanceData");
                angles = AccessTools.FieldRefAccess<PitchYawPair>(data, "pitchYaw");
                minPitch = AccessTools.FieldRefAccess<float>(data, "minPitch");
                maxPitch = AccessTools.FieldRefAccess<float>(data, "maxPitch");
                cameraDistance = AccessTools.FieldRefAccess<float>(data, "currentCameraDistance");
                stage = "camera pivot";
                pivot = (PivotGetter)RequireMethod(type, "CalculateTargetPivotPosition").CreateDelegate(typeof(PivotGetter));
                // Set before the first patch, because a patched method may run as soon as it is
                // hooked.
                instance = this;
                stage = "look input patch";
                Patch(RequireMethod(type, "ApplyLookInputInternal"), nameof(ApplyLook));
                stage = "Aerolt aim arbitration";
                // Only this field is optional: if it cannot be bound, AllowOldAim still skips the
                // updates but leaves the old direction as it was.
                try
                {
                    oldDirection = AccessTools.FieldRefAccess<AimbotBehavior, Vector3?>("targetDirection");
                }
                catch (Exception ex)
                {
                    log.LogDebug(ex.GetBaseException().Message);
                }
                Patch(RequireMethod(typeof(AimbotBehavior), "Update"), nameof(AllowOldAim));
                Patch(RequireMethod(typeof(AimbotBehavior), "FixedUpdate"), nameof(AllowOldAim));
                // Projectile observation is optional; without it the engine still installs, and
                // only the warning is logged.
                try
                {
                    Patch(RequireMethod(typeof(ProjectileManager), "FireProjectile", new[] { typeof(FireProjectileInfo) }),
                        nameof(ObserveShot));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Projectile prediction unavailable: " + ex.GetBaseException().Message);
                }
                BaseFireSnipe.onFireSnipe += RecordShot;
                BaseFireSnipe.onWeakPointHit += RecordWeakHit;
                Installed = true;
            }
            catch (Exception ex)
            {
                Status = "hook";
                log.LogWarning("Aim+ unavailable at " + stage + ": " + ex.GetBaseException().Message);
                log.LogDebug(ex);
                // Dispose unpatches whatever was hooked before the failure and clears the static
                // slot, so no half-installed hook keeps running.
                Dispose();
            }
        }

        private static System.Reflection.MethodInfo RequireMethod(Type type, string name, Type[] parameters = null)
        {
            // Turns a lookup that returns null into an exception, so every required hook fails
            // Install with a named member.
            return AccessTools.Method(type, name, parameters) ?? throw new MissingMethodException(type.FullName, name);
        }

        private void Patch(System.Reflection.MethodInfo method, string prefix)
        {
            hooks.Patch(method, prefix: new HarmonyMethod(RequireMethod(typeof(AimEngine), prefix)));
        }

        /// <summary>
        /// Prefix on AimbotBehavior Update and FixedUpdate: returning false skips the original for
        /// the local player's own body while aim is on, so the two cannot steer the same camera.
        /// Any other body, or aim turned off, lets the original run.
        /// </summary>
        private static bool AllowOldAim(AimbotBehavior __instance)
        {
            var engine = instance;
            if (engine == null || !engine.Installed || engine.failed || !engine.config.EnableAim.Value)
            {
                return true;
            }
            if (!LocalGameplay.IsOwnBody(__instance.GetComponent<CharacterBody>()))
            {
                return true;
            }
            if (engine.oldDirection != null)
            {
                // Clears the stored direction as well, so no stale value from before the switch is
                // left in the behavior.
                engine.oldDirection(__instance) = null;
            }
            return false;
        }

        /// <summary>
        /// Prefix on ProjectileManager.FireProjectile that hands each fired projectile to
        /// AttackAdapters, whose data later feeds Lead. A failure here is logged at debug level and
        /// never stops the shot.
        /// </summary>
        private static void ObserveShot(FireProjectileInfo __0)
        {
            var engine = instance;
            if (engine == null || !engine.Installed || engine.failed || !engine.config.EnableAim.Value)
            {
                return;
            }
            try
            {
                engine.attacks.Observe(in __0);
            }
            catch (Exception ex)
            {
                engine.log.LogDebug("Projectile observation unavailable: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Prefix on ApplyLookInputInternal: __0 is the camera's InstanceData, __1 the mode context
        /// and __2 the look arguments, whose lookInput is raised by the correction before the game
        /// applies it.
        /// </summary>
        private static void ApplyLook(CameraModePlayerBasic __instance, object __0,
            in CameraModeBase.CameraModeContext __1, ref CameraModeBase.ApplyLookInputArgs __2)
        {
            var engine = instance;
            if (engine == null || !engine.Installed || engine.failed || __instance.isSpectatorMode
                || !__1.targetInfo.isViewerControlled)
            {
                return;
            }
            // A timestamp of 0 marks diagnostics as off, so the counters and timing below are
            // skipped.
            var started = engine.config.Diagnostics.Value ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            try
            {
                // Recorded before Correction, so Tick sees the hook as alive even when Correction
                // suspends.
                engine.lastLookFrame = Time.frameCount;
                if (started != 0)
                {
                    engine.hookFrames++;
                }
                var extra = engine.Correction(__instance, __0, in __1, __2.lookInput);
                __2.lookInput += extra;
                if (started != 0 && extra != Vector2.zero)
                {
                    engine.corrections++;
                }
            }
            catch (Exception ex)
            {
                // Any exception turns the engine off for the rest of the process: failed makes
                // every later hook call return at once.
                engine.failed = true;
                engine.Status = "hook";
                engine.Clear();
                engine.phase = AimPhase.Unavailable;
                engine.log.LogWarning("Aim+ stopped for this process: " + ex.GetBaseException().Message);
            }
            finally
            {
                if (started != 0)
                {
                    engine.timing.Record(started);
                }
            }
        }

        /// <summary>
        /// Returns extra look input in the same units as manual: x adds to yaw, and y is subtracted
        /// from pitch. Every early return goes through Suspend, which clears the target and records
        /// the phase that stopped aiming.
        /// </summary>
        private Vector2 Correction(CameraModePlayerBasic mode, object raw,
            in CameraModeBase.CameraModeContext context, Vector2 manual)
        {
            var viewer = context.viewerInfo;
            var target = context.targetInfo;
            if (!config.EnableAim.Value) return Suspend(AimPhase.Disabled);
            if (state.AimError != null) return Suspend(AimPhase.Unavailable);
            CharacterBody view;
            CameraRigController rig;
            // Aim only when the local viewed body and rig are the ones this camera call is for,
            // with both input sources present.
            if (!LocalGameplay.TryView(out view, out rig) || view != target.body
                || rig != context.cameraInfo.cameraRigController || target.inputBank == null || viewer.inputPlayer == null)
            {
                return Suspend(AimPhase.NoPlayer);
            }
            blockReason = LocalGameplay.NetworkBlock(config);
            if (blockReason != null) return Suspend(AimPhase.Network);
            if (!Application.isFocused || PauseManager.isPaused || viewer.hasCursor || viewer.isUIFocused
                || LocalGameplay.MenuOpen(viewer.localUser))
            {
                return Suspend(AimPhase.Interface);
            }
            // Button 5 is read from the Rewired player as given; interaction held also pauses aim.
            if (viewer.inputPlayer.GetButton(5) || target.inputBank.interact.down)
            {
                return Suspend(AimPhase.Interacting);
            }
            var vehicle = view.currentVehicle;
            var overrideCamera = context.cameraInfo.overrideCam;
            // The Sojourn airship counts as a vehicle the aim may steer in only when it is also
            // the override camera; any other vehicle or camera override suspends.
            bool airship = vehicle && vehicle.GetComponent<SojournVehicleBase>()
                && overrideCamera is SojournVehicleBase;
            if (!rig.isControlAllowed || (vehicle || overrideCamera != null) && !airship)
                return Suspend(AimPhase.Vehicle);

            attacks.Bind(view);
            var attack = attacks.Read(view, viewer.inputPlayer, airship);
            if (config.Diagnostics.Value)
            {
                observedFrames++;
                if (attack.Rail == RailPhase.Heavy) scopeHeavyFrames++;
                if (attack.Rail == RailPhase.Light) scopeLightFrames++;
            }
            // Options are resolved again only when the body, the stored preset revision, the skill
            // slot or the scope state changes, and the finder's target is dropped with them.
            if (body != view || revision != state.AimRevision || slot != attack.Slot || scoped != attack.Scoped)
            {
                body = view;
                revision = state.AimRevision;
                slot = attack.Slot;
                scoped = attack.Scoped;
                options = state.Presets.Current.Resolve(attacks.BodyId, slot, scoped);
                // Scoped attacks take the weak-point rule from the preset's scope settings;
                // otherwise a WeakPoint aim point requires weak points and any other point accepts
                // any hit.
                weakMode = scoped ? state.Presets.Current.Scope.Weak
                    : options.Point == TargetPoint.WeakPoint ? WeakMode.Required : WeakMode.Any;
                finder.Clear();
            }
            if (attack.Blocked) return Suspend(AimPhase.Reload);
            if (!options.Enabled) return Suspend(AimPhase.PresetDisabled);
            if (options.Strength <= 0f) return Suspend(AimPhase.ZeroStrength);
            if (target.isSprinting && !options.WhileSprinting) return Suspend(AimPhase.Sprint);
            if (!Activated(options.Activation, attack.Active))
            {
                return Suspend(options.Activation == Activation.HoldKey ? AimPhase.WaitingForKey : AimPhase.WaitingForAttack);
            }

            var look = angles(raw);
            var recoil = target.targetParams ? target.targetParams.recoil : Vector2.zero;
            // Rebuilds the angles the camera will have after this frame's manual input and recoil,
            // so the correction is measured from where the view is about to be rather than where
            // it was.
            float desiredPitch = Mathf.Clamp(look.pitch - manual.y, minPitch(raw), maxPitch(raw)) + recoil.y;
            float desiredYaw = look.yaw + manual.x + recoil.x;
            var rotation = Quaternion.Euler(desiredPitch, desiredYaw, 0f);
            var current = rotation * Vector3.forward;
            var center = pivot(mode, in context);
            var offset = Vector3.zero;
            // The camera sits away from the pivot. In the airship the offset is taken from the
            // previous camera pose in its own frame; otherwise it is the ideal camera direction
            // scaled to the current camera distance.
            if (airship)
            {
                offset = Quaternion.Inverse(context.cameraInfo.previousCameraState.rotation)
                    * (context.cameraInfo.previousCameraState.position - center);
            }
            else if (target.targetParams)
            {
                offset = target.targetParams.currentCameraParamsData.idealLocalCameraPos.value.normalized
                    * cameraDistance(raw);
            }
            // Depth along the view axis is dropped, leaving only the sideways and vertical offset
            // of the camera from the pivot.
            offset.z = 0f;
            var actualOrigin = center + rotation * offset;
            // Melee search range is capped: with options.Distance 60, a melee skill searches 9
            // units, or 24 for LoaderBody's utility slot.
            float selectRange = attacks.BodyId == "LoaderBody" && attack.Slot == SkillSlot.Utility ? 24f : 9f;
            float distance = attack.Kind == AttackKind.Melee ? Mathf.Min(options.Distance, selectRange) : options.Distance;
            // Whole targets are considered only when not scoped and not aiming for weak points.
            bool whole = !scoped && options.Point != TargetPoint.WeakPoint;
            if (!finder.Find(view, actualOrigin, current, options, weakMode, distance,
                config.AimCandidates.Value, config.VisibilityRays.Value,
                whole, !attack.CameraRay, out point))
            {
                SetPhase(finder.HadCandidates ? AimPhase.NoCandidate : AimPhase.Locating);
                return Vector2.zero;
            }
            // Attacks that fire along the camera ray lead from the camera origin, others from the
            // body's aim origin.
            var predictionOrigin = attack.CameraRay ? actualOrigin : target.inputBank.aimOrigin;
            if (options.Prediction) point = finder.ConstrainLead(actualOrigin, current, point,
                attacks.Lead(finder.Target, point, predictionOrigin), options);

            var desired = Direction(center, rotation, offset, point);
            float remaining = Vector3.Angle(current, desired);
            // Capped at 0.1 s so a long frame, such as after a hitch, cannot produce one large
            // jump.
            float deltaTime = Mathf.Min(Time.deltaTime, 0.1f);
            float step = AimMath.Step(remaining, options, deltaTime);
            // AimMath.Step decides the allowed turn in degrees this frame; zero or less means no
            // turn, which is reported as aligned.
            if (step <= 0f) { SetPhase(AimPhase.Aligned); return Vector2.zero; }
            var next = Vector3.RotateTowards(current, desired, step * Mathf.Deg2Rad, 0f);
            // Converts the stepped direction back to yaw and pitch; pitch is negated because
            // positive y looks up while positive pitch looks down.
            float nextYaw = Mathf.Atan2(next.x, next.z) * Mathf.Rad2Deg;
            float nextPitch = Mathf.Atan2(-next.y, Mathf.Sqrt(next.x * next.x + next.z * next.z)) * Mathf.Rad2Deg;
            var cameraCorrection = new Vector2(
                Mathf.DeltaAngle(desiredYaw, nextYaw),
                desiredPitch - nextPitch);

            // When the correction works against the player's own input, it is limited to 35% of
            // that input: manual magnitude 2 allows at most 0.7.
            if (manual.sqrMagnitude > 0.000001f && Vector2.Dot(cameraCorrection, manual) < 0f)
            {
                cameraCorrection = Vector2.ClampMagnitude(cameraCorrection, manual.magnitude * 0.35f);
            }
            // Checks the pitch against the camera limits: if both raw and corrected pitch clamp to
            // the same limit, the vertical part would do nothing and is zeroed.
            float rawPitch = look.pitch - manual.y;
            float rawClamped = Mathf.Clamp(rawPitch, minPitch(raw), maxPitch(raw));
            float cameraClamped = Mathf.Clamp(rawPitch - cameraCorrection.y, minPitch(raw), maxPitch(raw));
            float pitchDelta = rawClamped - cameraClamped;
            if (pitchDelta == 0f) cameraCorrection.y = 0f;
            var delta = new Vector2(cameraCorrection.x, pitchDelta);
            if (delta.sqrMagnitude > 0.000001f)
            {
                SetPhase(AimPhase.Correcting);
                // Rate in degrees per second for the status line, using the delta after pitch
                // clamping.
                correctionRate = delta.magnitude / deltaTime;
                lastCorrectionTime = Time.unscaledTime;
            }
            else SetPhase(AimPhase.Aligned);
            return cameraCorrection;
        }

        /// <summary>
        /// Clears the target so that a new one is searched when aiming resumes.
        /// </summary>
        private Vector2 Suspend(AimPhase reason)
        {
            finder.Clear();
            SetPhase(reason);
            return Vector2.zero;
        }

        private void SetPhase(AimPhase reason)
        {
            phase = reason;
            // Menu and unavailable phases are not kept as the last gameplay phase, so StatusText
            // can still show what the aim was doing before a menu opened.
            if (reason != AimPhase.Interface && reason != AimPhase.Unavailable) lastGameplayPhase = reason;
            // Any phase other than correcting or aligned ends the short correcting display in
            // VisiblePhase.
            if (reason != AimPhase.Correcting && reason != AimPhase.Aligned) lastCorrectionTime = float.NegativeInfinity;
        }

        /// <summary>
        /// Finds the camera direction from which the offset camera looks at aim. Rotating to face
        /// the target also moves the offset, so the direction is refined twice with the offset
        /// turned by the new look rotation.
        /// </summary>
        private static Vector3 Direction(Vector3 center, Quaternion rotation, Vector3 offset, Vector3 aim)
        {
            var direction = aim - center - rotation * offset;
            for (int i = 0; i < 2; i++)
            {
                // A target at the camera gives no direction, so the current forward is kept.
                if (direction.sqrMagnitude < 0.000001f) return rotation * Vector3.forward;
                var look = Quaternion.LookRotation(direction);
                direction = aim - center - look * offset;
            }
            return direction.normalized;
        }

        private bool Activated(Activation activation, bool attacking)
        {
            switch (activation)
            {
                case Activation.HoldKey:
                    return config.ActivationKey.Value != KeyCode.None && Input.GetKey(config.ActivationKey.Value);
                case Activation.Attacking:
                    return attacking;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs outside the camera hook: clears state whenever there is no local view, the window
        /// is unfocused, the game is paused, a menu is open or the HUD is hidden, and otherwise
        /// stores the scene camera used by Draw.
        /// </summary>
        internal void Tick()
        {
            CharacterBody view;
            CameraRigController rig;
            if (!Installed || failed || !LocalGameplay.TryView(out view, out rig) || !Application.isFocused || PauseManager.isPaused
                || LocalGameplay.MenuOpen(LocalGameplay.User) || !rig.isHudAllowed)
            {
                Clear();
                return;
            }
            rigCamera = rig.sceneCam;
            // If the look hook has not run for more than two frames, the phase it last set is
            // stale, so it is replaced by inactive or by the network block.
            if (config.EnableAim.Value && Time.frameCount - lastLookFrame > 2)
            {
                blockReason = LocalGameplay.NetworkBlock(config);
                SetPhase(blockReason == null ? AimPhase.Inactive : AimPhase.Network);
            }
            // The quick toggle is ignored while the network blocks aim or camera control is not
            // allowed.
            if (config.QuickToggle.Value != KeyCode.None && Input.GetKeyDown(config.QuickToggle.Value)
                && LocalGameplay.NetworkBlock(config) == null && rig.isControlAllowed)
            {
                config.EnableAim.Value = !config.EnableAim.Value;
                finder.Clear();
                SetPhase(config.EnableAim.Value ? AimPhase.Locating : AimPhase.Disabled);
            }
        }

        internal void Draw()
        {
            // Does nothing until Tick has stored a camera.
            if (!rigCamera || !config.EnableAim.Value || (!config.FovIndicator.Value && !config.TargetIndicator.Value)) return;
            var area = rigCamera.pixelRect;
            var color = config.AimColor.Value;
            var shown = VisiblePhase;
            // The ring is drawn only for phases in which aim could act, not when it is off,
            // blocked or paused by a menu or interaction.
            if (config.FovIndicator.Value && options != null
                && shown != AimPhase.Unavailable && shown != AimPhase.Inactive && shown != AimPhase.Disabled
                && shown != AimPhase.NoPlayer && shown != AimPhase.Network && shown != AimPhase.Interface
                && shown != AimPhase.Interacting)
            {
                float radius = AimMath.RingRadius(area.height, options.Fov, rigCamera.fieldOfView);
                // Opacity follows the phase: 0.95 while correcting, 0.77 while searching or
                // aligned, 0.58 for every other drawn phase.
                color.a = shown == AimPhase.Correcting ? 0.95f
                    : shown == AimPhase.Locating || shown == AimPhase.NoCandidate || shown == AimPhase.Aligned ? 0.77f : 0.58f;
                // A ring of 1 pixel or less, or wider than half the view's diagonal, is skipped.
                if (radius > 1f && radius < area.size.magnitude * 0.5f)
                {
                    // GUI coordinates run top-down while the camera rect runs bottom-up, so the
                    // rect is flipped before drawing.
                    var native = new Rect(area.x, Screen.height - area.yMax, area.width, area.height);
                    GUI.BeginGroup(native);
                    try
                    {
                        OverlayInk.Ring(native.size * 0.5f, radius, color, Mathf.Clamp(area.height / 600f, 1.4f, 2.4f));
                    }
                    finally { GUI.EndGroup(); }
                }
            }
            if (!finder.Target || !config.TargetIndicator.Value) return;
            var screen = rigCamera.WorldToScreenPoint(point);
            // Points behind the camera or outside its view get no marker.
            if (screen.z <= 0f || !area.Contains(screen)) return;
            var center = new Vector2(screen.x, Screen.height - screen.y);
            bool weak = finder.Weak && config.WeakIndicator.Value;
            OverlayInk.Mark(center, weak ? 5f : 4f, weak ? config.WeakColor.Value : config.AimColor.Value, weak);
        }

        /// <summary>
        /// Shows Aligned as Correcting for 0.32 s after the last real correction, so the display
        /// does not flicker between single-frame steps.
        /// </summary>
        private AimPhase VisiblePhase => phase == AimPhase.Aligned && Time.unscaledTime < lastCorrectionTime + 0.32f
            ? AimPhase.Correcting : phase;

        /// <summary>
        /// With last set, a menu or unavailable phase is replaced by the last gameplay phase; while
        /// correcting, the rate in degrees per second is added.
        /// </summary>
        internal string StatusText(Localization text, bool last = false)
        {
            if (Status != null || !Installed || failed) return text.Block("hook");
            if (!config.EnableAim.Value) return text.Aim(AimPhase.Disabled);
            AimPhase phase = last && (this.phase == AimPhase.Unavailable || this.phase == AimPhase.Interface)
                ? lastGameplayPhase : VisiblePhase;
            if (phase == AimPhase.Network) return text.Block(blockReason);
            var value = text.Aim(phase);
            if (phase == AimPhase.Correcting)
                value += " · " + correctionRate.ToString("0.#") + "°/" + text.Pick("s", "с");
            return value;
        }

        internal void Clear()
        {
            finder.Clear();
            rigCamera = null;
        }

        /// <summary>
        /// Also resets lastLookFrame, so Tick treats the hook as idle in the new scene.
        /// </summary>
        internal void ResetScene()
        {
            Clear();
            attacks.Bind(null);
            body = null;
            lastLookFrame = -10;
            lastGameplayPhase = phase = AimPhase.Unavailable;
        }

        /// <summary>
        /// Counts only snipe shots fired by the current body, and only while diagnostics are on.
        /// </summary>
        private void RecordShot(BaseFireSnipe shot)
        {
            if (config.Diagnostics.Value && body && shot.outer && shot.outer.gameObject == body.gameObject) sniperShots++;
        }

        private void RecordWeakHit(DamageInfo info)
        {
            if (config.Diagnostics.Value && body && info.attacker == body.gameObject) weakHits++;
        }

        internal string Report
        {
            get
            {
                return timing.Format("Aim+") + "; hookFrames=" + hookFrames
                    + "; activeFrames=" + observedFrames + "; corrections=" + corrections
                    + "; phase=" + phase
                    + "; railHeavy=" + scopeHeavyFrames + "; railLight=" + scopeLightFrames
                    + "; sniperShots=" + sniperShots + "; gameWeakHits=" + weakHits;
            }
        }

        /// <summary>
        /// Counters and timing are zeroed, but the phase is kept.
        /// </summary>
        internal void ResetDiagnostics()
        {
            timing.Reset();
            hookFrames = observedFrames = corrections = scopeHeavyFrames = scopeLightFrames = sniperShots = weakHits = 0;
        }

        /// <summary>
        /// Also runs after a failed Install, so every step must work with hooks or handlers that
        /// were never added.
        /// </summary>
        public void Dispose()
        {
            Installed = false;
            if (instance == this) instance = null;
            BaseFireSnipe.onFireSnipe -= RecordShot;
            BaseFireSnipe.onWeakPointHit -= RecordWeakHit;
            try { hooks.UnpatchSelf(); }
            catch (Exception ex) { log.LogWarning(ex.GetBaseException().Message); }
            ResetScene();
        }

        private delegate Vector3 PivotGetter(CameraModePlayerBasic camera, in CameraModeBase.CameraModeContext context);
    }

    /// <summary>
    /// What the aim is doing; Localization.Aim gives each its status text.
    /// </summary>
    internal enum AimPhase
    {
        NoPlayer, Disabled, Unavailable, Inactive, Network, Interface, Vehicle, Interacting, Reload,
        PresetDisabled, ZeroStrength, Sprint, WaitingForKey, WaitingForAttack, Locating, NoCandidate,
        Aligned, Correcting
    }
}
