namespace ValheimBikeMod
{
    using UnityEngine;

    /// <summary>
    /// Caches a humanoid rider's key bones and rest limb lengths.
    ///
    /// Lives outside BikeRiderAnimation so the pose solver can share one definition.
    /// </summary>
    public sealed class RiderBones
    {
        public Transform hips, spine, chest, neck, head;
        public Transform lThigh, lKnee, lFoot;
        public Transform rThigh, rKnee, rFoot;
        public Transform lUpperArm, lElbow, lHand;
        public Transform rUpperArm, rElbow, rHand;

        // Measured once at standing pose so the solvers normalise targets to the rider's own scale.
        public float legLength;
        public float armLength;

        public bool Valid =>
            hips && lThigh && lKnee && lFoot && rThigh && rKnee && rFoot &&
            lUpperArm && lElbow && lHand && rUpperArm && rElbow && rHand;

        /// <summary>Builds the cache from a humanoid Animator, or null if it isn't humanoid.</summary>
        public static RiderBones FromAnimator(Animator a)
        {
            Transform B(HumanBodyBones id) => a.GetBoneTransform(id);

            if (!a || !a.isHuman) return null;

            var b = new RiderBones {
                hips = B(HumanBodyBones.Hips),
                spine = B(HumanBodyBones.Spine),
                chest = B(HumanBodyBones.Chest) ?? B(HumanBodyBones.UpperChest),
                neck = B(HumanBodyBones.Neck),
                head = B(HumanBodyBones.Head),
                lThigh = B(HumanBodyBones.LeftUpperLeg),
                lKnee = B(HumanBodyBones.LeftLowerLeg),
                lFoot = B(HumanBodyBones.LeftFoot),
                rThigh = B(HumanBodyBones.RightUpperLeg),
                rKnee = B(HumanBodyBones.RightLowerLeg),
                rFoot = B(HumanBodyBones.RightFoot),
                lUpperArm = B(HumanBodyBones.LeftUpperArm),
                lElbow = B(HumanBodyBones.LeftLowerArm),
                lHand = B(HumanBodyBones.LeftHand),
                rUpperArm = B(HumanBodyBones.RightUpperArm),
                rElbow = B(HumanBodyBones.RightLowerArm),
                rHand = B(HumanBodyBones.RightHand)
            };
            b.MeasureLimbs();
            return b;
        }

        /// <summary>(Re)measures limb lengths from current bone positions. Call at a rest pose.</summary>
        public void MeasureLimbs()
        {
            if (lThigh && lKnee && lFoot)
                legLength = Vector3.Distance(lThigh.position, lKnee.position) +
                            Vector3.Distance(lKnee.position, lFoot.position);
            if (lUpperArm && lElbow && lHand)
                armLength = Vector3.Distance(lUpperArm.position, lElbow.position) +
                            Vector3.Distance(lElbow.position, lHand.position);
        }
    }
}
