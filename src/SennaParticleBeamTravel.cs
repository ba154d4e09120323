/*
 * Advances the child particle materials' "_ManualAge" over 1.2 seconds, and after 0.4 seconds
 * freezes and stops the spawned beam particles.
 */
using RoR2;
using UnityEngine;

namespace SennaRelicCannon;

internal sealed class SennaParticleBeamTravel : MonoBehaviour
{
    internal Vector3 direction;
    private float age;
    private bool stopped;

    private void Update()
    {
        age += Time.deltaTime;
        foreach (var renderer in GetComponentsInChildren<ParticleSystemRenderer>())
        {
            var values = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(values);
            // Property blocks change per-renderer values without touching shared materials. For
            // example, an age of 0.6 gives 0.5.
            values.SetFloat("_ManualAge", Mathf.Clamp01(age / 1.2f));
            renderer.SetPropertyBlock(values);
        }
        // `stopped` makes the freeze run exactly once.
        if (age < 0.4f || stopped) return;
        stopped = true;
        foreach (var particles in GetComponentsInChildren<ParticleSystem>())
        {
            var motion = particles.velocityOverLifetime;
            motion.x = motion.y = motion.z = 0f;
            // Only emission stops, so existing particles live out their lifetime without moving.
            particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
