/*
 * Mirrors every live particle of the attached ParticleSystem with an instance of a template
 * object, keyed by the particle's random seed. Each LateUpdate creates instances for new
 * particles, poses and tints them, and destroys those whose particle is gone. When `bindToBody` is
 * set and Start finds an active Animator, instances follow that animator's transform, and their
 * skinned meshes are rebound to its bones by name. This lets a copy of the template be posed like
 * the character instead of sitting at the particle's position.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace SennaRelicCannon;

internal sealed class SennaParticleProxies : MonoBehaviour
{
    internal GameObject template;
    internal CharacterBody body;
    internal bool bindToBody;
    private ParticleSystem particles;
    /// <summary>
    /// Only the first 512 particles read each frame get proxies.
    /// </summary>
    private readonly ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[512];
    /// <summary>
    /// A particle's random seed stays fixed over its life, so it identifies the same particle
    /// across frames. Particles sharing a seed share one proxy.
    /// </summary>
    private readonly Dictionary<uint, GameObject> proxies = new();
    private Dictionary<string, Transform> bones;
    private Transform actor;

    private void Start()
    {
        particles = GetComponent<ParticleSystem>();
        // Falls back to a child named "ProxyTemplate".
        if (!template) template = transform.Find("ProxyTemplate")?.gameObject;
        if (!body) body = GetComponentInParent<CharacterBody>();
        if (bindToBody)
        {
            // Uses the body's model, or else a parent SennaAnimation's transform when no body or
            // model locator is found.
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : GetComponentInParent<SennaAnimation>()?.transform;
            var animator = model ? model.GetComponentsInChildren<Animator>().FirstOrDefault(a => a.gameObject.activeInHierarchy) : null;
            if (animator)
            {
                actor = animator.transform;
                // This is a case-insensitive bone lookup by name, including inactive bones. When
                // names repeat, the first in hierarchy order wins.
                bones = actor.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name, System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    private void LateUpdate()
    {
        // A missing template or particle system turns the component off, and nothing here turns it
        // back on.
        if (!template || !particles)
        {
            enabled = false;
            return;
        }
        var count = particles.GetParticles(buffer);
        var alive = new HashSet<uint>();
        for (var i = 0; i < count; i++)
        {
            var particle = buffer[i];
            alive.Add(particle.randomSeed);
            if (!proxies.TryGetValue(particle.randomSeed, out var instance))
            {
                instance = Instantiate(template, transform);
                instance.name = "OriginalAnimatedParticle";
                if (bones != null)
                {
                    foreach (var renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // If fewer than 60% of the renderer's bones have a same-named bone on the
                        // actor (e.g. 5 of 10 is below 6), the actor's first active skinned mesh,
                        // bones and root are used instead. Otherwise each bone is swapped for its
                        // namesake, and unmatched bones are kept.
                        if (renderer.bones.Count(b => b && bones.ContainsKey(b.name)) < renderer.bones.Length * .6f)
                        {
                            var matching = actor.GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault();
                            if (matching) { renderer.sharedMesh = matching.sharedMesh; renderer.bones = matching.bones; renderer.rootBone = matching.rootBone; }
                        }
                        else renderer.bones = renderer.bones.Select(b => b && bones.TryGetValue(b.name, out var mapped) ? mapped : b).ToArray();
                        if (renderer.rootBone && bones.TryGetValue(renderer.rootBone.name, out var mappedRoot))
                            renderer.rootBone = mappedRoot;
                    }
                    // The copy's own animators are disabled so that only the actor's bones drive
                    // its pose.
                    foreach (var animator in instance.GetComponentsInChildren<Animator>()) animator.enabled = false;
                }
                instance.SetActive(true);
                proxies.Add(particle.randomSeed, instance);
            }
            // Bound proxies take the actor's pose and scale, ignoring the particle's position,
            // rotation and size.
            if (actor)
            {
                instance.transform.SetPositionAndRotation(actor.position, actor.rotation);
                instance.transform.localScale = Vector3.Scale(actor.lossyScale, template.transform.localScale);
            }
            else
            {
                instance.transform.position = particles.main.simulationSpace == ParticleSystemSimulationSpace.World ? particle.position : transform.TransformPoint(particle.position);
                instance.transform.rotation = transform.rotation * Quaternion.Euler(particle.rotation3D) * template.transform.localRotation;
                instance.transform.localScale = Vector3.Scale(particle.GetCurrentSize3D(particles), template.transform.localScale);
            }
            // This is the elapsed fraction of the particle's life, 0 at birth and near 1 at death.
            var age = 1f - particle.remainingLifetime / particle.startLifetime;
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
            {
                var values = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(values);
                values.SetFloat("_ManualAge", age);
                // The tint comes from `_Color`, set to the particle's current colour, instead of
                // mesh vertex colours.
                values.SetFloat("_IgnoreVertexColor", 1f);
                values.SetColor("_Color", particle.GetCurrentColor(particles));
                renderer.SetPropertyBlock(values);
            }
        }
        // Stale keys are copied to an array first, because removing from a dictionary while
        // enumerating it throws.
        foreach (var key in proxies.Keys.Where(key => !alive.Contains(key)).ToArray())
        {
            // The instance may already be destroyed, so existence is checked before Destroy.
            if (proxies[key]) Destroy(proxies[key]);
            proxies.Remove(key);
        }
    }
}
