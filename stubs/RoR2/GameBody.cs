// Stand-in for the game RoR2: bodies (stats, buffs), health, teams and masters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    /// <summary>
    /// Lacks the game's Lunar and Void teams, so only these four values occur here.
    /// </summary>
    public enum TeamIndex { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    /// <summary>
    /// Starts at 1 with no Invisible level, unlike the game's enum, where Invisible is 0.
    /// </summary>
    public enum VisibilityLevel { Cloaked = 1, Revealed, Visible }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;

        internal static TeamIndex Of(GameObject obj)
        {
            TeamComponent team = obj ? obj.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        // Data kept on the prefab (public fields survive cloning).
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public float baseMaxHealth = 100f, levelMaxHealth, baseDamage = 12f, levelDamage, baseRegen, levelRegen,
            baseCrit = 1f, levelCrit, baseMoveSpeed = 7f, baseAttackSpeed = 1f, baseJumpPower = 15f;
        public bool autoCalculateLevelStats, rootMotionInMainState;
        public Transform aimOriginTransform, coreTransform;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isSprinting;
        public uint skinIndex;
        public float level = 1f;
        public float radius = 1f;
        public bool isElite;

        private HealthComponent _healthComponent; private CharacterMotor _characterMotor; private InputBankTest _inputBank;
        private TeamComponent _teamComponent; private SkillLocator _skillLocator; private ModelLocator _modelLocator;
        private CharacterDirection _characterDirection; private NetworkIdentity _identity;

        public HealthComponent healthComponent => _healthComponent ? _healthComponent : _healthComponent = GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => _characterMotor ? _characterMotor : _characterMotor = GetComponent<CharacterMotor>();
        public InputBankTest inputBank => _inputBank ? _inputBank : _inputBank = GetComponent<InputBankTest>();
        public TeamComponent teamComponent => _teamComponent ? _teamComponent : _teamComponent = GetComponent<TeamComponent>();
        public SkillLocator skillLocator => _skillLocator ? _skillLocator : _skillLocator = GetComponent<SkillLocator>();
        public ModelLocator modelLocator => _modelLocator ? _modelLocator : _modelLocator = GetComponent<ModelLocator>();
        public CharacterDirection characterDirection => _characterDirection ? _characterDirection : _characterDirection = GetComponent<CharacterDirection>();

        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : GetComponent<Inventory>();
        public bool isBoss => master && master.isBoss;
        public NetworkInstanceId netId => (_identity ? _identity : _identity = GetComponent<NetworkIdentity>()) ? _identity.netId : default(NetworkInstanceId);

        // Stats computed by RecalculateStats (setters are public: the plugin binds them).
        public float maxHealth { get; set; }
        public float damage { get; set; }
        public float crit { get; set; }
        public float attackSpeed { get; set; }
        public float moveSpeed { get; set; }
        public float jumpPower { get; set; }
        public bool hasCloakBuff { get; private set; }

        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position + Vector3.up;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        private bool statsSprinting;
        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private sealed class TimedBuff { internal BuffIndex index; internal float timer; }
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        private void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = healthComponent.fullHealth;
        }

        private void FixedUpdate()
        {
            bool changed = false;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                timedBuffs[i].timer -= Time.fixedDeltaTime;
                if (timedBuffs[i].timer > 0f) continue;
                BuffIndex index = timedBuffs[i].index;
                timedBuffs.RemoveAt(i);
                buffs[index] = Math.Max(0, GetBuffCount(index) - 1);
                changed = true;
            }
            // Sprinting changes speed; the stats follow on the next tick.
            if (changed || statsSprinting != isSprinting) RecalculateStats();
        }

        /// <summary>
        /// Only level, sprinting, Entangle and Cloak enter the stats in this stub, and every
        /// skill's cooldown scale is reset to 1; the game's RecalculateStats also applies items,
        /// most buffs and stats such as regeneration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            foreach (GenericSkill skill in GetComponents<GenericSkill>()) skill.cooldownScale = 1f;
            float levels = level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            damage = baseDamage + levelDamage * levels;
            crit = baseCrit + levelCrit * levels;
            attackSpeed = baseAttackSpeed;
            jumpPower = baseJumpPower;
            moveSpeed = baseMoveSpeed * (isSprinting ? 1.45f : 1f);
            if (HasBuff(RoR2Content.Buffs.Entangle)) moveSpeed = 0f;
            hasCloakBuff = HasBuff(RoR2Content.Buffs.Cloak);
            statsSprinting = isSprinting;
            HealthComponent health = healthComponent;
            if (health)
            {
                // Growing maximum health grows current health with it; it never exceeds the maximum.
                if (maxHealth > oldMax && oldMax > 0f && health.alive) health.health += maxHealth - oldMax;
                health.health = Mathf.Min(health.health, health.fullHealth);
                health.barrier = Mathf.Min(health.barrier, health.fullCombinedHealth);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VisibilityLevel GetVisibilityLevel(CharacterBody observer)
        {
            TeamIndex mine = teamComponent ? teamComponent.teamIndex : TeamIndex.None;
            TeamIndex theirs = observer && observer.teamComponent ? observer.teamComponent.teamIndex : TeamIndex.None;
            return hasCloakBuff && (theirs != mine || mine == TeamIndex.None) ? VisibilityLevel.Cloaked : VisibilityLevel.Visible;
        }

        /// <summary>
        /// Empty in this stub; in the game it keeps the character turned toward its aim for the
        /// given time.
        /// </summary>
        public void SetAimTimer(float duration) { }

        // Buffs
        public int GetBuffCount(BuffIndex buffIndex) => buffs.TryGetValue(buffIndex, out int count) ? count : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffIndex, int count)
        {
            if (buffIndex == BuffIndex.None) return;
            buffs[buffIndex] = Math.Max(0, count);
            RecalculateStats();
        }

        /// <summary>A stacking buff gains a stack with its own timer; a non-stacking one is refreshed.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            BuffIndex index = buffDef.buffIndex;
            if (!buffDef.canStack)
            {
                TimedBuff existing = timedBuffs.Find(t => t.index == index);
                if (existing != null) { existing.timer = Mathf.Max(existing.timer, duration); if (GetBuffCount(index) == 0) buffs[index] = 1; RecalculateStats(); return; }
                timedBuffs.Add(new TimedBuff { index = index, timer = duration });
                buffs[index] = 1;
            }
            else
            {
                timedBuffs.Add(new TimedBuff { index = index, timer = duration });
                buffs[index] = GetBuffCount(index) + 1;
            }
            RecalculateStats();
        }

        /// <summary>Removes every timed stack of the buff (stacks set by SetBuffCount stay).</summary>
        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            int removed = timedBuffs.RemoveAll(t => t.index == buffIndex);
            if (removed == 0) return;
            buffs[buffIndex] = Math.Max(0, GetBuffCount(buffIndex) - removed);
            RecalculateStats();
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier;
        private CharacterBody _body;
        private bool dead;

        public CharacterBody body => _body ? _body : _body = GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>No shields in the stand-in, so the combined maximum is the health maximum.</summary>
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f && !dead;

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            TeamIndex victimTeam = TeamComponent.Of(gameObject);
            TeamIndex attackerTeam = TeamComponent.Of(damageInfo.attacker);
            // Friendly fire is off: a hit from the same team is rejected.
            if (damageInfo.attacker && attackerTeam != TeamIndex.None && attackerTeam == victimTeam)
            {
                damageInfo.rejected = true;
                return;
            }
            // Armor does not reduce the hit in this stub, unlike the game; a crit doubles it, the
            // game's default crit multiplier.
            float amount = Mathf.Max(0f, damageInfo.damage) * (damageInfo.crit ? 2f : 1f);
            float remaining = amount;
            if (barrier > 0f)
            {
                float absorbed = Mathf.Min(barrier, remaining);
                barrier -= absorbed; remaining -= absorbed;
            }
            float next = health - remaining;
            if ((damageInfo.damageType & DamageType.NonLethal) != 0 && next < 1f) next = Mathf.Min(health, 1f);
            health = Mathf.Max(0f, next);
            var report = new DamageReport(damageInfo, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f && !dead)
            {
                dead = true;
                GlobalEventManager.ServerCharacterDeath(report);
                // The corpse stays briefly; destroying it removes it from the body list.
                Destroy(gameObject, 2f);
            }
        }

        /// <summary>Returns the amount actually healed (capped at full health).</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // procChainMask and nonRegen are ignored and no healing bonuses apply in this stub,
            // whereas the game's Heal raises the amount with healing-boosting items.
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Max(0f, Mathf.Min(amount, fullHealth - health));
            health += healed;
            return healed;
        }

        public void AddBarrier(float value)
        {
            if (!alive || value <= 0f) return;
            barrier = Mathf.Min(barrier + value, fullCombinedHealth);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        public bool isBoss;

        private Inventory _inventory;
        private CharacterBody bodyInstance;

        public Inventory inventory => _inventory ? _inventory : _inventory = GetComponent<Inventory>();

        private void Awake() { if (!GetComponent<Inventory>()) gameObject.AddComponent<Inventory>(); }

        public CharacterBody GetBody() => bodyInstance ? bodyInstance : null;

        /// <summary>
        /// Only instantiates the body locally in this stub, whereas the game's SpawnBody also
        /// spawns it on the network server.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) throw new InvalidOperationException("CharacterMaster " + name + " has no bodyPrefab");
            GameObject obj = Instantiate(bodyPrefab, position, rotation);
            obj.name = bodyPrefab.name + "(Clone)";
            CharacterBody body = obj.GetComponent<CharacterBody>();
            if (body) body.master = this;
            TeamComponent team = obj.GetComponent<TeamComponent>();
            if (!team) team = obj.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            if (!obj.activeSelf) obj.SetActive(true);
            bodyInstance = body;
            return body;
        }

        public CharacterBody Respawn(Vector3 position, Quaternion rotation)
        {
            if (bodyInstance) Destroy(bodyInstance.gameObject);
            bodyInstance = null;
            return SpawnBody(position, rotation);
        }
    }
}
