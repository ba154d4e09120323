// Stand-in for the game RoR2.Projectile: firing, flight, impact and single-target damage of projectiles.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        public GameObject FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.projectilePrefab) return null;
            GameObject obj = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = obj.GetComponent<ProjectileController>();
            if (controller) controller.owner = fireProjectileInfo.owner;
            ProjectileDamage damage = obj.GetComponent<ProjectileDamage>();
            if (damage) { damage.damage = fireProjectileInfo.damage; damage.crit = fireProjectileInfo.crit; }
            if (!obj.activeSelf) obj.SetActive(true);
            return obj;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public bool allowPrediction = true;
        public float procCoefficient = 1f;
    }

    /// <summary>Empty: the stand-in does not network projectile transforms.</summary>
    public class ProjectileNetworkTransform : MonoBehaviour { }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    /// <summary>Each step reports the first world collider or enemy hurtbox (within the SphereCollider's radius) on its path.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        private float age;
        private readonly HashSet<Collider> impacted = new HashSet<Collider>();

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            if (age >= lifetime) { Destroy(gameObject); return; }
            Vector3 step = transform.forward * desiredForwardSpeed * dt;
            SphereCollider sphere = GetComponent<SphereCollider>();
            Vector3 scale = transform.lossyScale;
            float radius = sphere ? sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))) : 0f;
            ProjectileController controller = GetComponent<ProjectileController>();
            if (HitSearch.Find(transform.position, step, step.magnitude, radius, controller ? controller.owner : null, impacted, out HitSearch.Hit hit))
            {
                impacted.Add(hit.collider);
                var info = new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.point };
                foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                    if (behaviour is IProjectileImpactBehavior impact && behaviour.enabled) impact.OnProjectileImpact(info);
            }
            transform.position += step;
        }
    }

    /// <summary>Deals the projectile's damage to the first hurtbox it meets, then destroys the projectile.</summary>
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyOnWorld;
        private bool alive = true;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!alive || !impactInfo.collider) return;
            HurtBox hurtBox = impactInfo.collider.GetComponent<HurtBox>();
            if (hurtBox && hurtBox.healthComponent)
            {
                ProjectileController controller = GetComponent<ProjectileController>();
                ProjectileDamage damage = GetComponent<ProjectileDamage>();
                alive = false;
                hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = controller ? controller.owner : null, inflictor = gameObject,
                    damage = damage ? damage.damage : 0f, crit = damage && damage.crit,
                    position = impactInfo.estimatedPointOfImpact, procCoefficient = controller ? controller.procCoefficient : 1f
                });
                Destroy(gameObject);
            }
            else if (destroyOnWorld)
            {
                alive = false;
                Destroy(gameObject);
            }
        }
    }
}
