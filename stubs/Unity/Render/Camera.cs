// Stand-in for UnityEngine's Camera (real perspective maths, no image), Light and ReflectionProbe.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        // Called after each frame for every enabled camera, where Unity would cull before drawing.
        static Camera() => EngineLoop.PostFrame += () => { if (onPreCull != null) foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) onPreCull(c); };

        /// <summary>
        /// aspect starts fixed at 16:9, whereas Unity derives a camera's aspect from the screen or
        /// target texture until it is set.
        /// </summary>
        public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float[] layerCullDistances = new float[32];
        public bool layerCullSpherical, useOcclusionCulling = true;

        // The enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.tag == "MainCamera") return c;
                    first ??= c;
                }
                // Unity returns null when no enabled camera is tagged MainCamera; this stub falls
                // back to the first enabled one instead.
                return first;
            }
        }

        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; aspect = o.aspect; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; depth = o.depth;
            clearFlags = o.clearFlags; backgroundColor = o.backgroundColor; cullingMask = o.cullingMask;
            layerCullDistances = (float[])o.layerCullDistances.Clone(); layerCullSpherical = o.layerCullSpherical; useOcclusionCulling = o.useOcclusionCulling;
            transform.SetPositionAndRotation(o.transform.position, o.transform.rotation); gameObject.layer = o.gameObject.layer;
        }

        // x, y in 0..1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
            return new Vector3(0.5f + 0.5f * l.x / (t * aspect), 0.5f + 0.5f * l.y / t, l.z);
        }

        public static float VerticalToHorizontalFieldOfView(float v, float aspect)
            => 2f * System.MathF.Atan(System.MathF.Tan(v * 0.5f * Mathf.Deg2Rad) * aspect) * Mathf.Rad2Deg;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode; public ReflectionProbeRefreshMode refreshMode; public ReflectionProbeTimeSlicingMode timeSlicingMode;
        public ReflectionProbeClearFlags clearFlags = ReflectionProbeClearFlags.Skybox;
        public Vector3 size = Vector3.one * 10f;
        public int resolution = 128, importance = 1, renders;
        public float farClipPlane = 1000f;
        public Color backgroundColor;
        /// <summary>
        /// Nothing is drawn; the returned id is only a running count of calls.
        /// </summary>
        public int RenderProbe() => ++renders;
    }
}
