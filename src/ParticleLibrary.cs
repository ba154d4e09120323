/*
 * Serializable data classes for a particle and motion library. The root holds particle systems,
 * each a set of emitters under a skin and key, and motions, each a skin and state with a frame
 * count and frame-timed events naming an effect, sound or bone. Emitters keep vectors and colours
 * as flat float arrays.
 */
using System;
using UnityEngine;

namespace SennaRelicCannon
{
    [Serializable] public sealed class ParticleLibraryData
    {
        public OriginalParticleSystem[] systems;
        public OriginalMotion[] motions;
    }
    [Serializable] public sealed class OriginalMotion
    {
        public string skin, state;
        public float frames;
        public OriginalMotionEvent[] events;
    }
    [Serializable] public sealed class OriginalMotionEvent
    {
        public float frame;
        public string effect, sound, bone;
        public bool stop;
    }
    [Serializable] public sealed class OriginalParticleSystem
    {
        public string skin, key, source;
        public OriginalEmitter[] emitters;
    }
    /// <summary>
    /// Pairs a time with an array of values, used for the colorLife and scaleLife key lists.
    /// </summary>
    [Serializable] public sealed class ParticleCurveKey { public float time; public float[] values; }
    [Serializable] public sealed class OriginalEmitter
    {
        public string name, primitive, texture, mesh, meshPath, animation, multiply, palette, shape, original;
        public string[] submeshes;
        public bool disabled, single, attached;
        public float rate, duration, life, linger, delay, radius, fps, bind;
        public int blend;
        public float[] scale, position, velocity, rotation, color, colorConstant, scaleConstant, offset, box, texDiv, uvScroll;
        public ParticleCurveKey[] colorLife, scaleLife;
    }
}
