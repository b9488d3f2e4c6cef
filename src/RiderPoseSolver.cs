/*
 * Poses a humanoid rider over its animated pose, using only world-space transform writes. Apply
 * works in a fixed order. It moves the hips toward an anchor, leans the hips and bends spine,
 * chest and head, then solves both legs and both arms with the shared two-bone solver, and finally
 * turns neck and head toward a look direction. Each later step reads bone positions after earlier
 * steps have moved their parents, so the limb solvers see the already shifted and leaned skeleton.
 * Every weight comes from the RiderPoseFrame passed in, and a zero weight skips its step.
 */
using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// Procedural rider pose: seated torso + head-look, anatomical two-bone IK for both legs
    /// (feet glued to the measured pedal position) and both arms (hands glued to the grips).
    /// </summary>
    public static class RiderPoseSolver
    {
        public static void Apply(RiderBones b, in RiderPoseFrame f)
        {
            if (b == null || !b.Valid) return;

            // The hips move toward hipTarget. With footDownWeight, the vertical part is blended
            // instead toward the height that puts the lower foot at groundHeight plus ankleHeight.
            // Example: ground 0, ankleHeight 0.1 and lower foot at 0.3 give down.y = -0.2, so a
            // full footDownWeight lowers the hips 0.2 before anchorWeight scales the shift.
            if (f.anchorWeight > 0f)
            {
                Vector3 hipShift = f.hipTarget - b.hips.position;
                Vector3 applied = hipShift;
                if (f.footDownWeight > 0f)
                {
                    float lowFoot = Mathf.Min(b.lFoot.position.y, b.rFoot.position.y);
                    Vector3 down = hipShift;
                    down.y = f.groundHeight + f.ankleHeight - lowFoot;
                    applied = Vector3.Lerp(hipShift, down, f.footDownWeight);
                }
                if (Finite(applied))
                    b.hips.position += applied * Mathf.Clamp01(f.anchorWeight);
            }

            // Rolls the hips, and everything parented below them, about bike forward by
            // leanRightDeg.
            if (Mathf.Abs(f.leanRightDeg) > 0.01f)
                b.hips.rotation = Quaternion.AngleAxis(-f.leanRightDeg, f.bikeForward) * b.hips.rotation;

            if (Mathf.Abs(f.torsoLeanDeg) > 0.01f)
            {
                // Half the torso lean goes to the spine and half to the chest. With no chest bone
                // the spine receives the second half too, so the full angle still lands on the
                // torso. The head is turned back the other way by 0.6 of the angle.
                Quaternion tilt = Quaternion.AngleAxis(f.torsoLeanDeg * 0.5f, f.bikeRight);
                if (b.spine) b.spine.rotation = tilt * b.spine.rotation;
                if (b.chest) b.chest.rotation = tilt * b.chest.rotation;
                else if (b.spine) b.spine.rotation = tilt * b.spine.rotation; // legacy humanoid has no Chest
                if (b.head) b.head.rotation = Quaternion.AngleAxis(-f.torsoLeanDeg * 0.6f, f.bikeRight) * b.head.rotation;
            }

            // Side -1 and +1 push the left and right knee out toward their own side along bike
            // right.
            Leg(b.lThigh, b.lKnee, b.lFoot, f.leftPedal, f.leftLegWeight, -1f, in f);
            Leg(b.rThigh, b.rKnee, b.rFoot, f.rightPedal, f.rightLegWeight, +1f, in f);

            if (f.armWeight > 0f)
            {
                Arm(b.lUpperArm, b.lElbow, b.lHand, f.leftGrip, -1f, in f);
                Arm(b.rUpperArm, b.rElbow, b.rHand, f.rightGrip, +1f, in f);
            }

            // The look direction splits into a yaw about bike up, clamped to ±75° from bike
            // forward, and a pitch from its vertical component, clamped to ±35°. The pitch axis is
            // bike right turned by the full yaw, and both angles are scaled by lookWeight.
            if (b.head && f.lookWeight > 0f && f.lookDirection.sqrMagnitude > 0.01f)
            {
                Vector3 d = f.lookDirection.normalized;
                Vector3 flatD = Vector3.ProjectOnPlane(d, f.bikeUp);
                if (flatD.sqrMagnitude > 1e-4f)
                {
                    float yaw = Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(f.bikeForward, f.bikeUp), flatD, f.bikeUp), -75f, 75f);
                    float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(Vector3.Dot(d, f.bikeUp), -1f, 1f)) * Mathf.Rad2Deg, -35f, 35f);
                    Quaternion lookRotation = Quaternion.AngleAxis(yaw * f.lookWeight, f.bikeUp) *
                                              Quaternion.AngleAxis(pitch * f.lookWeight, Quaternion.AngleAxis(yaw, f.bikeUp) * f.bikeRight);
                    // With a neck bone, 35% of the rotation goes to the neck and then 65% to the
                    // head; without one, the head takes all of it.
                    if (b.neck)
                    {
                        b.neck.rotation = Quaternion.Slerp(Quaternion.identity, lookRotation, 0.35f) * b.neck.rotation;
                        b.head.rotation = Quaternion.Slerp(Quaternion.identity, lookRotation, 0.65f) * b.head.rotation;
                    }
                    else b.head.rotation = lookRotation * b.head.rotation;
                }
            }
        }

        static void Leg(Transform thigh, Transform knee, Transform foot, Vector3 pedal, float weight, float side, in RiderPoseFrame f)
        {
            if (weight <= 0.001f) return;
            // Anchor the ankle ABOVE the pedal, not at it - the foot then sits on the pedal.
            Quaternion footRot = foot.rotation;
            // The ankle target sits ankleAbovePedal above and ankleBehindPedal behind the pedal
            // point. The pole keeps the knee on its current side of the thigh-ankle midpoint,
            // pushed forward and out by kneeOutward.
            Vector3 ankle = pedal + f.bikeUp * f.ankleAbovePedal - f.bikeForward * f.ankleBehindPedal;
            Vector3 hint = (thigh.position + ankle) * 0.5f;
            Vector3 pole = (knee.position - hint).normalized + f.bikeForward * 0.6f + f.bikeRight * (side * f.kneeOutward);
            SolveTwoBone(thigh, knee, foot, ankle, pole, weight);
            foot.rotation = footRot; // legacy humanoid has no toes; keep the boot level
        }

        static void Arm(Transform upper, Transform elbow, Transform hand, Vector3 grip, float side, in RiderPoseFrame f)
        {
            // Hands aim 5 cm behind and 2 cm above the grip. The elbow pole points down, out to
            // the arm's side and slightly back.
            Vector3 target = grip - f.bikeForward * 0.05f + f.bikeUp * 0.02f;
            Vector3 hint = (upper.position + target) * 0.5f;
            Vector3 pole = (elbow.position - hint).normalized + ((-f.bikeUp) * 0.6f + f.bikeRight * (side * 0.7f) - f.bikeForward * 0.2f);
            SolveTwoBone(upper, elbow, hand, target, pole, f.armWeight);
        }

        /// <summary>Analytic two-bone IK: rotates the upper bone so the joint lands on the solved
        /// position, then the mid bone so the tip points at the (reach-clamped) target.</summary>
        public static void SolveTwoBone(Transform upper, Transform mid, Transform tip, Vector3 target, Vector3 poleHint, float weight)
        {
            if (!upper || !mid || !tip || weight <= 0.001f) return;

            Vector3 p0 = upper.position, p1 = mid.position, p2 = tip.position;
            // Never push a NaN/Infinity target (e.g. collider / pedal position) into
            // Transform rotations.
            if (!Finite(p0) || !Finite(p1) || !Finite(p2) || !Finite(target)) return;
            // A weight below one aims only part of the way from the tip's current position, so 0.5
            // aims halfway to the target.
            Vector3 tgt = weight >= 0.999f ? target : Vector3.Lerp(p2, target, weight);

            float l1 = (p1 - p0).magnitude, l2 = (p2 - p1).magnitude;
            if (l1 < 1e-4f || l2 < 1e-4f) return;

            Vector3 toTgt = tgt - p0;
            float goal = toTgt.magnitude;
            if (goal < 1e-4f) return;
            Vector3 n = toTgt / goal;

            // Reach is kept just inside the triangle limits so the law of cosines stays defined. A
            // target beyond reach leaves the limb at 99.9% extension, pointing at it but short of
            // it.
            float clamped = Mathf.Clamp(goal, Mathf.Abs(l1 - l2) + 1e-3f, (l1 + l2) * 0.999f);

            // The bend plane comes from the pole projected off the root-target line. If that
            // vanishes, the current upper bone direction is used; if that is also along the line,
            // the solve is skipped.
            Vector3 bend = Vector3.ProjectOnPlane(poleHint, n);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(p1 - p0, n);
            if (bend.sqrMagnitude < 1e-6f) return;
            bend.Normalize();

            // Example: l1 = l2 = 0.45 and reach 0.6 give cos1 = 0.36 / 0.54 ≈ 0.667. The joint
            // then lands 0.3 along the target line and about 0.335 out along the bend direction.
            float cos1 = Mathf.Clamp((l1 * l1 + clamped * clamped - l2 * l2) / (2f * l1 * clamped), -1f, 1f);
            float sin1 = Mathf.Sqrt(Mathf.Max(0f, 1f - cos1 * cos1));
            Vector3 jointSolved = p0 + (n * cos1 + bend * sin1) * l1;

            Quaternion r1 = Quaternion.FromToRotation(p1 - p0, jointSolved - p0);
            if (ValidRotation(r1)) upper.rotation = r1 * upper.rotation;

            // Rotating the upper bone moved mid and tip, so both positions are read again before
            // aiming the mid bone at the point at the clamped distance.
            p1 = mid.position; p2 = tip.position;
            Vector3 want = p0 + n * clamped;
            if ((p2 - p1).sqrMagnitude > 1e-8f && (want - p1).sqrMagnitude > 1e-8f)
            {
                Quaternion r2 = Quaternion.FromToRotation(p2 - p1, want - p1);
                if (ValidRotation(r2)) mid.rotation = r2 * mid.rotation;
            }
        }

        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// A rotation is applied only when its squared norm is finite and between 0.5 and 1.5, so
        /// zero-length or non-finite quaternions never reach a transform.
        /// </summary>
        static bool ValidRotation(Quaternion q)
        {
            float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return !float.IsNaN(m) && !float.IsInfinity(m) && m > 0.5f && m < 1.5f;
        }
    }
}
