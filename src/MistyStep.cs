/*
 * Moves the character a short distance along its aim as a brief vanish, with the work done only on
 * the authority instance. OnEnter measures the body's scaled capsule and searches for a clear
 * landing spot. Only if one is found does it hide the model, deactivate hurtboxes, disable both
 * motors and start the mist effects and sound. FixedUpdate then slides the feet toward the
 * destination over VanishDuration, sweeping the capsule each tick and freezing at the first
 * obstruction. Restore undoes exactly the changes OnEnter recorded, and may run several times:
 * from the failure path, at arrival and again in OnExit.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace WarlockMod
{
    public sealed class MistyStep : BaseSkillState
    {
        /// <summary>
        /// Length of the trip in seconds; fixedAge divided by this gives the interpolation
        /// fraction, so at 0.25 s the feet are halfway to the destination.
        /// </summary>
        private const float VanishDuration = 0.50f;
        /// <summary>
        /// Gap kept between the capsule and any surface it lands on or is stopped short of.
        /// </summary>
        private const float Clearance = 0.08f;

        private CharacterModel model;
        private HurtBoxGroup hurtboxes;
        private KinematicCharacterMotor motor;
        private CapsuleCollider capsule;
        /// <summary>
        /// Each suspended flag records that OnEnter applied the matching change, so Restore reverts
        /// only what was done and a second Restore call changes nothing.
        /// </summary>
        private bool modelHidden;
        private bool hurtboxesHidden;
        private bool motorSuspended;
        /// <summary>
        /// Enabled state before suspension; Restore puts this value back rather than forcing true.
        /// </summary>
        private bool previousMotorEnabled;
        private bool controllerSuspended;
        private bool previousControllerEnabled;
        /// <summary>
        /// Set only after every suspension succeeded; while false, FixedUpdate ends the state on
        /// its first authority tick.
        /// </summary>
        private bool travelling;
        /// <summary>
        /// Set at normal completion so OnExit does not spawn the extra mist it uses for interrupted
        /// trips.
        /// </summary>
        private bool arrived;
        private Vector3 origin;
        private Vector3 destination;
        /// <summary>
        /// World capsule centre minus the feet; adding it to a feet position gives the centre used
        /// by the overlap and sweep tests.
        /// </summary>
        private Vector3 centerOffset;
        /// <summary>
        /// Transform position at the start; a new root is rootOrigin plus the feet's displacement,
        /// because the transform and the feet are at different points.
        /// </summary>
        private Vector3 rootOrigin;
        private Vector3 currentFeet;
        private TravellingMist cloud;
        /// <summary>
        /// Once set, no further movement is attempted and the feet stay where they stopped.
        /// </summary>
        private bool pathBlocked;
        private float radius;
        private float height;
        private float range;

        public override void OnEnter()
        {
            base.OnEnter();
            // Leaving here keeps travelling false, so nothing is suspended and FixedUpdate hands
            // back to the main state.
            if (!isAuthority || !characterMotor || !characterBody) return;

            origin = characterBody.footPosition;
            currentFeet = origin;
            rootOrigin = transform.position;
            // The configured distance is held to 1–25 m whatever the config says.
            range = Mathf.Clamp(Plugin.StepDistance.Value, 1f, 25f);
            capsule = GetComponent<CapsuleCollider>();
            if (!capsule) return;
            Vector3 lossy = transform.lossyScale;
            // Radius is scaled by the larger horizontal scale and height by the vertical, floored
            // at the diameter. Example: radius 0.5 at scale 2 gives 1, so height is at least 2.
            radius = capsule.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z));
            height = Mathf.Max(2f * radius, capsule.height * Mathf.Abs(lossy.y));
            centerOffset = capsule.transform.TransformPoint(capsule.center) - origin;
            // No clear spot means returning before any change, so there is nothing to restore.
            if (!TryFindDestination(out destination)) return;

            // If any step throws, Restore reverts the steps already flagged and the exception is
            // rethrown.
            try
            {
                ModelLocator locator = characterBody.modelLocator;
                model = locator && locator.modelTransform
                    ? locator.modelTransform.GetComponent<CharacterModel>()
                    : null;
                hurtboxes = characterBody.hurtBoxGroup;
                motor = characterMotor.Motor;

                if (model)
                {
                    // Counters are incremented rather than set, so hides from other sources still
                    // hold after Restore decrements.
                    ++model.invisibilityCount;
                    modelHidden = true;
                }

                if (hurtboxes)
                {
                    ++hurtboxes.hurtBoxesDeactivatorCounter;
                    hurtboxesHidden = true;
                }

                if (motor)
                {
                    previousMotorEnabled = motor.enabled;
                    motor.enabled = false;
                    motorSuspended = true;
                }

                previousControllerEnabled = characterMotor.enabled;
                characterMotor.enabled = false;
                controllerSuspended = true;
                // Clearing motion now stops leftover velocity from applying when the motor is
                // re-enabled.
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;

                travelling = true;
                MistCloud.Spawn(origin);
                cloud = TravellingMist.Create(origin);
                SpellAudio.Play("MistOut", origin, 1f, gameObject);
            }
            catch
            {
                Restore();
                throw;
            }
        }

        private bool TryFindDestination(out Vector3 result)
        {
            // The ray may be adjusted by the camera rig; any positive reported offset lengthens
            // the search so the reach still extends range past that adjustment.
            Ray aim = CameraRigController.ModifyAimRayIfApplicable(GetAimRay(), gameObject, out float aimOffset);
            float maximum = range + Mathf.Max(0f, aimOffset);
            // With no hit, aim at the ray's end, shifted by centerOffset so the capsule centre
            // rather than the feet sits on that point.
            Vector3 desiredCenter = aim.GetPoint(maximum) - centerOffset;
            if (Physics.Raycast(aim, out RaycastHit hit, maximum, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // A normal with y of at least 0.5 (at most 60° from vertical) counts as floor:
                // stand on the hit point raised by Clearance. Otherwise it is treated as a wall:
                // push out along the normal by radius plus Clearance.
                desiredCenter = hit.normal.y >= 0.5f
                    ? hit.point + Vector3.up * Clearance
                    : hit.point + hit.normal * (radius + Clearance) - centerOffset;
            }

            // Example: a point 30 m away with range 20 is pulled back to 20 m in the same
            // direction.
            desiredCenter = origin + Vector3.ClampMagnitude(desiredCenter - origin, range);
            float distance = Vector3.Distance(origin, desiredCenter);
            Vector3 direction = distance > 0f ? (desiredCenter - origin) / distance : Vector3.zero;
            // Walks back toward the origin in 0.5 m steps and takes the first clear spot. For a 10
            // m distance it tries 10, 9.5 … 0.5 m out; the nearest candidate tested is 0.5 m away.
            for (float back = 0f; back < distance; back += 0.5f)
            {
                Vector3 candidateCenter = desiredCenter - direction * back;
                if (Vector3.Distance(origin, candidateCenter) < 0.5f) break;
                if (IsClear(candidateCenter))
                {
                    result = candidateCenter;
                    return true;
                }
            }

            // Returning false makes OnEnter leave before suspending anything.
            result = origin;
            return false;
        }

        private bool IsClear(Vector3 feet)
        {
            // Rejects positions beyond range; the small tolerance keeps clamped points, which can
            // land a hair past range through float error, acceptable.
            if ((feet - origin).sqrMagnitude > range * range + 0.001f) return false;
            Vector3 center = feet + centerOffset;
            // Offset from the capsule centre to each end-sphere centre, height/2 − radius, clamped
            // at zero for a sphere-shaped capsule.
            Vector3 half = Vector3.up * Mathf.Max(0f, height * 0.5f - radius);
            // The radius is shrunk by 0.02 m (minimum 0.01) so merely touching a surface does not
            // count as overlap.
            return !Physics.CheckCapsule(
                center - half,
                center + half,
                Mathf.Max(0.01f, radius - 0.02f),
                LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // False here means OnEnter gave up before suspending, so the state ends at once.
            if (!travelling)
            {
                outer.SetNextStateToMain();
                return;
            }

            if (characterMotor)
            {
                // Re-zeroed every tick while the controller is disabled.
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }

            if (!characterBody || !characterBody.healthComponent || !characterBody.healthComponent.alive)
            {
                // A dead or missing body ends the trip early; OnExit then restores and, since
                // arrived is false, leaves a mist where the body stands.
                outer.SetNextStateToMain();
                return;
            }

            if (!pathBlocked)
            {
                // The straight-line target at fraction fixedAge/VanishDuration, clamped so it
                // rests at the destination once time is up.
                Vector3 desiredCenter = Vector3.Lerp(origin, destination, Mathf.Clamp01(fixedAge / VanishDuration));
                Vector3 movement = desiredCenter - currentFeet;
                float distance = movement.magnitude;
                if (distance > 0.0001f)
                {
                    Vector3 center = currentFeet + centerOffset;
                    Vector3 half = Vector3.up * Mathf.Max(0f, height * 0.5f - radius);
                    // Sweeps the current capsule toward the target, Clearance further than needed,
                    // so surfaces just past the target also stop it.
                    if (Physics.CapsuleCast(
                        center - half,
                        center + half,
                        Mathf.Max(0.01f, radius - 0.02f),
                        movement / distance,
                        out RaycastHit hit,
                        distance + Clearance,
                        LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore))
                    {
                        // Stops Clearance short of the hit; pathBlocked then freezes all later
                        // steps.
                        desiredCenter = currentFeet + movement.normalized * Mathf.Max(0f, hit.distance - Clearance);
                        pathBlocked = true;
                    }

                    // Even a stopped-short position must pass the overlap test; if it fails, the
                    // feet stay at the last clear spot.
                    if (IsClear(desiredCenter))
                    {
                        currentFeet = desiredCenter;
                        // Converts feet to a root position through rootOrigin; the motor's
                        // SetPosition is used when one exists, otherwise the transform moves
                        // directly.
                        Vector3 root = rootOrigin + currentFeet - origin;
                        if (motor) motor.SetPosition(root, true);
                        else transform.position = root;
                    }
                    else
                    {
                        pathBlocked = true;
                    }
                }
            }

            // The mist follows the feet every tick, including after movement is blocked.
            if (cloud) cloud.Move(currentFeet);

            if (fixedAge < VanishDuration) return;
            // arrived is set before anything can throw, and the finally blocks guarantee Restore
            // and the return to main even if the arrival effects fail.
            try
            {
                arrived = true;
            }
            finally
            {
                Restore();
                try
                {
                    if (characterBody)
                    {
                        MistCloud.Spawn(characterBody.footPosition);
                        SpellAudio.Play("MistIn", characterBody.footPosition, 1f, gameObject);
                    }
                }
                finally
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        /// <summary>
        /// Each block is guarded by its flag and clears it, so repeated calls are harmless; only
        /// the final velocity reset runs every time.
        /// </summary>
        private void Restore()
        {
            if (cloud)
            {
                // Hands the travelling mist its ending and drops the reference so a later call
                // skips it.
                cloud.Finish();
                cloud = null;
            }

            if (modelHidden)
            {
                if (model) --model.invisibilityCount;
                modelHidden = false;
            }

            if (hurtboxesHidden)
            {
                if (hurtboxes) --hurtboxes.hurtBoxesDeactivatorCounter;
                hurtboxesHidden = false;
            }

            if (controllerSuspended)
            {
                if (characterMotor) characterMotor.enabled = previousControllerEnabled;
                controllerSuspended = false;
            }

            if (motorSuspended)
            {
                if (motor) motor.enabled = previousMotorEnabled;
                motorSuspended = false;
            }

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
        }

        public override void OnExit()
        {
            try
            {
                Restore();
                // Marks the exit point with mist only for a trip that started but did not arrive,
                // such as one cut short by death.
                if (isAuthority && travelling && !arrived && characterBody)
                    MistCloud.Spawn(characterBody.footPosition);
            }
            finally
            {
                base.OnExit();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Returning Death means only interrupts of Death priority can replace this state
            // mid-trip.
            return InterruptPriority.Death;
        }
    }
}
