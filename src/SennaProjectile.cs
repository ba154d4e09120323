/*
 * Builds and registers a networked projectile prefab. When a projectile spawns,
 * SennaProjectileLook attaches missile visuals chosen from the owner's skin. On the server,
 * SennaRootImpact handles the first enemy hurtbox hit by asking the caster's SennaController to
 * schedule a root and by emitting the hit effect.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon;

internal static class SennaProjectile
{
    internal static GameObject Prefab;

    internal static void Initialize()
    {
        Prefab = new GameObject("SennaLastEmbraceProjectile");
        // The object stays inactive while components are added, so their Awake does not run on the
        // template. It is reactivated before registration.
        Prefab.SetActive(false);
        Prefab.transform.SetParent(Assets.Storage, false);
        Prefab.layer = LayerIndex.projectile.intVal;
        Prefab.AddComponent<NetworkIdentity>();
        var body = Prefab.AddComponent<Rigidbody>();
        body.useGravity = false;
        // Continuous dynamic detection keeps the fast projectile from passing through thin
        // colliders between physics steps.
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        Prefab.AddComponent<SphereCollider>().radius = Rules.WProjectileRadius;
        var controller = Prefab.AddComponent<ProjectileController>();
        controller.allowPrediction = false;
        controller.procCoefficient = 1f;
        Prefab.AddComponent<ProjectileNetworkTransform>();
        Prefab.AddComponent<ProjectileDamage>();
        var simple = Prefab.AddComponent<ProjectileSimple>();
        // At 55 units per second for 2 seconds, the maximum range is about 110 units.
        simple.desiredForwardSpeed = 55f;
        simple.lifetime = 2f;
        Prefab.AddComponent<SennaRootImpact>();
        // The projectile is also destroyed on hitting world geometry, not only targets.
        Prefab.AddComponent<ProjectileSingleTargetImpact>().destroyOnWorld = true;
        Prefab.AddComponent<SennaProjectileLook>();
        Prefab.SetActive(true);
        R2API.PrefabAPI.RegisterNetworkPrefab(Prefab);
        R2API.ContentAddition.AddProjectile(Prefab);
    }
}

internal sealed class SennaProjectileLook : MonoBehaviour
{
    private System.Collections.IEnumerator Start()
    {
        var controller = GetComponent<ProjectileController>();
        // The owner may not be set yet at Start, so this waits up to one real-time second. After
        // that, it passes null for the body.
        var deadline = Time.unscaledTime + 1f;
        while (!controller.owner && Time.unscaledTime < deadline) yield return null;
        SennaParticles.Missile(SennaEffects.Skin(controller.owner ? controller.owner.GetComponent<CharacterBody>() : null), transform);
    }
}

internal sealed class SennaRootImpact : MonoBehaviour, IProjectileImpactBehavior
{
    private bool applied;

    public void OnProjectileImpact(ProjectileImpactInfo info)
    {
        // `applied` limits each projectile to one root, and only the server applies it.
        if (applied || !NetworkServer.active || !info.collider) return;
        var hurtbox = info.collider.GetComponent<HurtBox>();
        var controller = GetComponent<ProjectileController>();
        var caster = controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
        // Anything without a health-bearing hurtbox, missing a team, or on the caster's own team
        // is ignored.
        if (!hurtbox || !hurtbox.healthComponent || !hurtbox.healthComponent.body || !caster || !hurtbox.healthComponent.body.teamComponent || !caster.teamComponent ||
            hurtbox.healthComponent.body.teamComponent.teamIndex == caster.teamComponent.teamIndex) return;
        applied = true;
        // The root is scheduled only when the caster has a SennaController. The hit effect below
        // is emitted either way.
        caster.GetComponent<SennaController>()?.ScheduleRoot(hurtbox.healthComponent, info.estimatedPointOfImpact);
        SennaEffects.Emit(caster, "WHit", info.estimatedPointOfImpact, info.estimatedPointOfImpact, 1f, hurtbox.healthComponent.body);
    }
}
