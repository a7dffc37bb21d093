/*
 * Record of one room copy in the dream world: the real module, the copy's root and offset, its
 * collision volumes, and the renderers and lights that visibility switching toggles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    internal class DreamRoom
    {
        public Module module;
        public Transform root;
        public Vector3 offset;
        public Bounds fallback;
        public readonly List<Collider> volumes = new List<Collider>();
        public List<Renderer> renderers = new List<Renderer>();
        public List<Light> lights = new List<Light>();
        public List<float> intensity = new List<float>();
    }
}
