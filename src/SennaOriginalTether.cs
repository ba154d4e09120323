/*
 * Draws a beam from a particle's position to the owner, using the first live particle of the
 * attached ParticleSystem. The particle supplies the beam's width, colour and age, while the body
 * supplies where the beam ends. Setup in Start must run before LateUpdate, which updates the beam
 * each frame.
 */
using RoR2;
using UnityEngine;

namespace SennaRelicCannon;

internal sealed class SennaOriginalTether : MonoBehaviour
{
    internal CharacterBody body;
    internal bool soul;
    private ParticleSystem particles;
    private LineRenderer line;
    private Material material;
    private readonly ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[8];

    private void Start()
    {
        particles = GetComponent<ParticleSystem>();
        // The renderer's material is copied so that setting "_ManualAge" below affects only this
        // beam; OnDestroy frees the copy.
        material = new Material(GetComponent<ParticleSystemRenderer>().sharedMaterial);
        line = gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        line.positionCount = 2;
        line.useWorldSpace = true;
        line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    }

    private void LateUpdate()
    {
        if (particles.GetParticles(buffer) == 0)
        {
            line.enabled = false;
            return;
        }
        line.enabled = true;
        var particle = buffer[0];
        // Particle positions are local unless the system simulates in world space, and the line
        // uses world coordinates.
        var origin = particles.main.simulationSpace == ParticleSystemSimulationSpace.World ? particle.position : transform.TransformPoint(particle.position);
        // With no body, the tip equals the origin, giving a zero-length line. Otherwise `soul`
        // picks the body's core, or a point along its aim ray with 60 passed as the distance
        // argument.
        var tip = body ? (soul ? body.corePosition : SennaEffects.TargetPoint(body, body.inputBank.GetAimRay(), 60f)) : origin;
        line.SetPosition(0, origin);
        line.SetPosition(1, tip);
        // The width is the particle's x size, floored at 0.02 so the beam never vanishes.
        line.widthMultiplier = Mathf.Max(.02f, particle.GetCurrentSize3D(particles).x);
        line.startColor = line.endColor = particle.GetCurrentColor(particles);
        // This is the fraction of lifetime used, e.g. 0.25 remaining of 1.0 gives 0.75.
        material.SetFloat("_ManualAge", 1f - particle.remainingLifetime / particle.startLifetime);
    }

    private void OnDestroy()
    {
        if (material) Destroy(material);
    }
}
