// Stand-in for KinematicCharacterController: the motor component CharacterMotor drives.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>Time.fixedTime until which the character may not snap to the ground.</summary>
        internal float mustUngroundUntil = -1f;

        public void ForceUnground(float time)
        {
            mustUngroundUntil = Mathf.Max(mustUngroundUntil, Time.fixedTime + time);
        }
    }
}
