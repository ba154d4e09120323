// Stand-in for the game RoR2: character motor, input bank and character direction.
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    /// <summary>Horizontal velocity approaches moveDirection * moveSpeed (in the air only with input); the feet snap to the world layer.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public const float gravity = -30f;
        public float acceleration = 80f, airControl = 0.25f;
        public Vector3 velocity;
        private Vector3 _moveDirection;
        private KinematicCharacterMotor _motor;
        private CharacterBody _body;

        public Vector3 moveDirection { get => _moveDirection; set => _moveDirection = value; }
        public bool isGrounded { get; private set; }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public KinematicCharacterMotor Motor
        {
            get
            {
                if (!_motor) _motor = GetComponent<KinematicCharacterMotor>();
                if (!_motor) _motor = gameObject.AddComponent<KinematicCharacterMotor>();
                return _motor;
            }
        }
        private CharacterBody body => _body ? _body : _body = GetComponent<CharacterBody>();

        /// <summary>
        /// This stub moves the transform directly and finds the ground with one downward raycast;
        /// the game's CharacterMotor moves the body through KinematicCharacterMotor.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            CharacterBody b = body;
            bool forcedAir = Time.fixedTime < Motor.mustUngroundUntil;
            if (forcedAir) isGrounded = false;

            Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 direction = new Vector3(_moveDirection.x, 0f, _moveDirection.z);
            if (direction.sqrMagnitude > 1f) direction.Normalize();
            Vector3 target = direction * (b ? b.moveSpeed : 0f);
            if (b && b.HasBuff(RoR2Content.Buffs.Entangle)) horizontal = Vector3.zero;
            else if (isGrounded) horizontal = Vector3.MoveTowards(horizontal, target, acceleration * dt);
            else if (direction.sqrMagnitude > 0f) horizontal = Vector3.MoveTowards(horizontal, target, acceleration * airControl * dt);
            velocity.x = horizontal.x; velocity.z = horizontal.z;
            if (!isGrounded) velocity.y += gravity * dt;

            Vector3 start = transform.position;
            Vector3 next = start + velocity * dt;
            bool grounded = false;
            if (!forcedAir && velocity.y <= 0f)
            {
                // Cast from a little above the higher of the two positions, so a fast fall cannot pass the floor.
                float top = Mathf.Max(start.y, next.y) + 0.5f;
                float reach = top - next.y + (isGrounded ? 0.3f : 0f);
                if (Physics.Raycast(new Vector3(next.x, top, next.z), Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    next.y = hit.point.y;
                    velocity.y = 0f;
                    grounded = true;
                }
            }
            isGrounded = grounded;
            transform.position = next;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        private CharacterBody _body;

        /// <summary>Nothing aims in the stand-in, so the aim is the body's forward.</summary>
        public Vector3 aimDirection => transform.forward;
        public Vector3 aimOrigin => (_body ? _body : _body = GetComponent<CharacterBody>()) ? _body.aimOrigin : transform.position;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class RootMotionAccumulator { }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform, overrideAnimatorForwardTransform;
        public Animator modelAnimator;
        public RootMotionAccumulator rootMotionAccumulator;
        public bool driveFromRootRotation;
        private Vector3 _forward;

        /// <summary>The facing direction; defaults to the object's forward.</summary>
        public Vector3 forward
        {
            get => _forward.sqrMagnitude > 0f ? _forward : transform.forward;
            set => _forward = value;
        }
    }
}
