// Stand-in for the game RoR2: entity state machines, skills (GenericSkill, SkillLocator, SkillDef, SkillFamily).
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>SetNextState takes effect at the next FixedUpdate or Update; starts in initialStateType, else mainStateType, else Idle.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;

        public EntityState state { get; private set; }
        internal EntityState nextState { get; private set; }
        private bool stateInitialized;

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName)
        {
            if (!obj) return null;
            foreach (EntityStateMachine machine in obj.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private static EntityState Create(SerializableEntityStateType type) => EntityStateCatalog.InstantiateState(type);

        private void Start() => EnsureStarted();

        private void EnsureStarted()
        {
            if (stateInitialized) return;
            stateInitialized = true;
            EntityState initial = Create(initialStateType) ?? Create(mainStateType) ?? new Idle();
            state = initial;
            initial.outer = this;
            initial.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(Create(mainStateType) ?? new Idle());

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            stateInitialized = true;
            nextState = null;
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        /// <summary>True when the pending (or current) state allows a new one of this priority.</summary>
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        private void FixedUpdate()
        {
            EnsureStarted();
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            EnsureStarted();
            if (nextState != null) SetState(nextState);
        }
    }

    /// <summary>No networking in the stand-in: it only holds the list the plugin sets.</summary>
    public class NetworkStateMachine : MonoBehaviour
    {
        [SerializeField] private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    /// <summary>The SkillDef is the family's first variant; with beginSkillCooldownOnSkillEnd the recharge waits for the state to end.</summary>
    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] private SkillFamily _skillFamily;
        public float cooldownScale = 1f;

        public SkillFamily skillFamily { get => _skillFamily; internal set { _skillFamily = value; skillDef = null; } }
        public SkillDef skillDef { get; private set; }
        public int stock { get; set; }
        public int maxStock => skillDef ? Math.Max(1, skillDef.baseMaxStock) : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Max(0f, baseRechargeInterval * cooldownScale);

        private float rechargeStopwatch;
        private EntityState runningState;
        private EntityStateMachine runningMachine;
        private CharacterBody _body;
        private CharacterBody body => _body ? _body : _body = GetComponent<CharacterBody>();

        private void Awake() => EnsureSkillDef();

        private void EnsureSkillDef()
        {
            if (skillDef || !_skillFamily || _skillFamily.variants == null || _skillFamily.variants.Length == 0) return;
            skillDef = _skillFamily.variants[0].skillDef;
            rechargeStopwatch = 0f;
            stock = skillDef && skillDef.fullRestockOnAssign ? maxStock : 0;
        }

        private bool StateRunning => runningState != null && runningMachine && (runningMachine.state == runningState || runningMachine.nextState == runningState);

        private void FixedUpdate()
        {
            EnsureSkillDef();
            if (!skillDef) return;
            if (StateRunning)
            {
                if (skillDef.forceSprintDuringState && body) body.isSprinting = true;
                if (skillDef.beginSkillCooldownOnSkillEnd) return;
            }
            else runningState = null;
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Math.Min(maxStock, stock + Math.Max(1, skillDef.rechargeStock));
        }

        public bool ExecuteIfReady()
        {
            EnsureSkillDef();
            if (!skillDef || stock < skillDef.requiredStock) return false;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            if (!machine || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            EntityState newState = EntityStateCatalog.InstantiateState(skillDef.activationState);
            if (newState == null) return false;
            machine.SetNextState(newState);
            stock -= skillDef.stockToConsume;
            runningState = newState; runningMachine = machine;
            rechargeStopwatch = 0f;
            if (body)
            {
                if (skillDef.cancelSprintingOnActivation) body.isSprinting = false;
                if (skillDef.forceSprintDuringState) body.isSprinting = true;
            }
            return true;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, cancelSprintingOnActivation = true,
            forceSprintDuringState, isCombatSkill = true, mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
    }
}
