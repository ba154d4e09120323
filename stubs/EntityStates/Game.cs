// Stand-in for the game's EntityStates: the state base classes, the main character state and serialized state types.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>
    /// Only two of the game's interrupt priorities; the game's enum also has higher ones such as
    /// Pain, Stun, Frozen and Death.
    /// </summary>
    public enum InterruptPriority { Any, Skill }

    /// <summary>A state type kept by name, so it survives cloning like the game's serialized field.</summary>
    [Serializable]
    public struct SerializableEntityStateType
    {
        private static readonly Dictionary<string, Type> known = new Dictionary<string, Type>();
        [SerializeField] private string _typeName;

        public SerializableEntityStateType(Type stateType) { _typeName = null; this.stateType = stateType; }

        public Type stateType
        {
            get => Resolve(_typeName);
            set
            {
                _typeName = value?.FullName;
                if (value != null) lock (known) known[value.FullName] = value;
            }
        }

        private static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (known)
            {
                if (known.TryGetValue(name, out Type type)) return type;
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if ((type = assembly.GetType(name, false)) != null) { known[name] = type; return type; }
            }
            return null;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge { get; set; }

        private CharacterBody _characterBody;
        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected CharacterBody characterBody => _characterBody ? _characterBody : _characterBody = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
        protected CharacterMotor characterMotor => characterBody ? characterBody.characterMotor : null;
        protected InputBankTest inputBank => characterBody ? characterBody.inputBank : null;
        protected CharacterDirection characterDirection => characterBody ? characterBody.characterDirection : null;
        /// <summary>True on the host (server, or an object without network identity).</summary>
        protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected Ray GetAimRay()
        {
            if (inputBank) return inputBank.GetAimRay();
            Transform t = transform;
            return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }
    }

    /// <summary>Does nothing; the default state of a machine with no state types.</summary>
    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; critStat = body.crit;
        }

        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;
    }

    public class BaseSkillState : BaseState { }

    /// <summary>The body's main state: moves the motor from the input bank.</summary>
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Only moves the motor and turns the body toward the move input in this stub, whereas the
        /// game's GenericCharacterMain also handles jumping and other input.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !characterMotor || !inputBank) return;
            characterMotor.moveDirection = inputBank.moveVector;
            Vector3 flat = new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z);
            if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
        }
    }
}
