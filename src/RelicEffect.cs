/*
 * Animates one spawned effect from the EffectData on its EffectComponent. In soul mode, a small
 * sphere travels from origin to start over 0.6 s, trailing a line behind it. Otherwise a line is
 * drawn between start and origin for 0.3 s. Either way the line width shrinks linearly to zero,
 * and then the object destroys itself. The material is created per instance and destroyed in
 * OnDestroy.
 */
using RoR2;
using R2API;
using UnityEngine;

namespace SennaRelicCannon
{
    /// <summary>A soul travels from origin to start; a blast draws a line between them.</summary>
    public sealed class RelicEffect : MonoBehaviour
    {
        /// <summary>
        /// Set on the prefab by Assets.Effect and carried to instantiated copies.
        /// </summary>
        public bool soul;

        private EffectData data;
        private float age;
        private LineRenderer line;
        private GameObject orb;
        private Material material;

        private void Start()
        {
            data = GetComponent<EffectComponent>().effectData;
            Shader shader = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGVertexOnly")
                ?? Shader.Find("Hopoo Games/FX/Vertex Only")
                ?? Shader.Find("Sprites/Default");
            material = new Material(shader);
            line = gameObject.AddComponent<LineRenderer>();
            line.material = material;
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.startColor = new Color(0.1f, 1f, 0.7f);
            line.endColor = new Color(0.8f, 1f, 0.95f);
            // The width never drops below 0.05, so a scale of 0.02 still draws 0.05 wide. The end
            // is half the start width.
            line.startWidth = Mathf.Max(0.05f, data.scale);
            line.endWidth = line.startWidth * 0.5f;

            if (soul)
            {
                orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the orb never collides with anything.
                Destroy(orb.GetComponent<Collider>());
                orb.transform.SetParent(transform, false);
                orb.transform.localScale = Vector3.one * 0.25f;
                orb.GetComponent<Renderer>().material = material;
            }
        }

        private void Update()
        {
            // Nothing updates until Start has fetched the data and created the line.
            if (data == null || !line) return;
            age += Time.deltaTime;
            float life = soul ? 0.6f : 0.3f;

            if (soul)
            {
                // The clamp holds the orb at start once age exceeds life. At age 0.3 of 0.6, the
                // orb is halfway there.
                Vector3 position = Vector3.Lerp(data.origin, data.start, Mathf.Clamp01(age / life));
                orb.transform.position = position;
                line.SetPosition(0, position);
                // The line's tail sits three quarters of the way from origin to the orb.
                line.SetPosition(1, Vector3.Lerp(data.origin, position, 0.75f));
            }
            else
            {
                line.SetPosition(0, data.start);
                line.SetPosition(1, data.origin);
            }
            // For a blast at age 0.15 of 0.3, the width multiplier is 0.5.
            line.widthMultiplier = Mathf.Max(0, 1 - age / life);
            if (age >= life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The material is created with new Material in Start, so it is destroyed here along
            // with the object.
            if (material) Destroy(material);
        }
    }
}
