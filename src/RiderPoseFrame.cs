using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// One frame's pose targets for the rider, filled by BikeRiderAnimation and read by RiderPoseSolver.
    /// Positions and directions are in world space; weights are 0..1.
    /// </summary>
    public struct RiderPoseFrame
    {
        public Vector3 bikeForward, bikeUp, bikeRight;
        public Vector3 lookDirection;
        public Vector3 hipTarget;
        public Vector3 leftPedal, rightPedal;
        public Vector3 leftGrip, rightGrip;
        public float leanRightDeg;
        public float anchorWeight;
        public float groundHeight, ankleHeight;
        public float ankleAbovePedal, ankleBehindPedal, kneeOutward;
        public float armWeight, lookWeight;
        public float footDownWeight;
        public float torsoLeanDeg;
        public float leftLegWeight, rightLegWeight;
    }
}
