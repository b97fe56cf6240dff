// Stand-in for Unity: Camera's settings, beside the core Camera. Nothing is rendered; the view and
// projection matrices and screen mapping are worked out as Unity's.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public partial class Camera
    {
        private float m_aspect = -1f;
        private Matrix4x4? m_projection;
        private Matrix4x4? m_worldToCamera;
        private float[] m_layerCullDistances = new float[32];

        /// <summary>The first enabled camera tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera")
                        return camera;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public int targetDisplay { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool usePhysicalProperties { get; set; }
        public bool allowDynamicResolution { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;

        public float[] layerCullDistances
        {
            get => (float[])m_layerCullDistances.Clone();
            set
            {
                if (value == null || value.Length != 32)
                    throw new ArgumentException("Array needs to contain exactly 32 floats for layerCullDistances.");
                m_layerCullDistances = (float[])value.Clone();
            }
        }

        /// <summary>The viewport in pixels of the target: the texture's, or the screen's.</summary>
        public Rect pixelRect
        {
            get
            {
                float width = targetTexture != null ? targetTexture.width : Screen.width;
                float height = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y);
                float x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * width, y0 * height, (x1 - x0) * width, (y1 - y0) * height);
            }
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        public float aspect
        {
            get
            {
                if (m_aspect > 0f)
                    return m_aspect;
                Rect pixels = pixelRect;
                return pixels.height > 0f ? pixels.width / pixels.height : 1f;
            }
            set => m_aspect = value;
        }

        /// <summary>World to camera space: the transform's inverse, z flipped (a camera looks down -z).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
            set => m_worldToCamera = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_projection.HasValue)
                    return m_projection.Value;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_projection = value;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            Rect pixels = pixelRect;
            if (Mathf.Abs(clip.w) < 1e-12f)
                return new Vector3(pixels.x, pixels.y, -view.z);
            float x = (clip.x / clip.w + 1f) * 0.5f, y = (clip.y / clip.w + 1f) * 0.5f;
            return new Vector3(pixels.x + x * pixels.width, pixels.y + y * pixels.height, -view.z);
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            cullingMask = other.cullingMask;
            depth = other.depth;
            targetDisplay = other.targetDisplay;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            rect = other.rect;
            usePhysicalProperties = other.usePhysicalProperties;
            allowDynamicResolution = other.allowDynamicResolution;
            cameraType = other.cameraType;
            m_aspect = other.m_aspect;
            m_projection = other.m_projection;
            m_worldToCamera = other.m_worldToCamera;
            m_layerCullDistances = (float[])other.m_layerCullDistances.Clone();
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>
        /// Does nothing in this stub; Unity renders the camera's view into its target texture or
        /// display.
        /// </summary>
        public void Render()
        {
        }

        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio)
        {
            return 2f * Mathf.Atan(Mathf.Tan(horizontalFieldOfView * Mathf.Deg2Rad * 0.5f) / aspectRatio) * Mathf.Rad2Deg;
        }

        // OpenGL-style perspective, as Matrix4x4.Perspective.
        private static Matrix4x4 Perspective(float p_fov, float p_aspect, float p_near, float p_far)
        {
            float f = 1f / Mathf.Tan(p_fov * Mathf.Deg2Rad * 0.5f);
            Matrix4x4 m = default;
            m.m00 = f / p_aspect;
            m.m11 = f;
            m.m22 = (p_far + p_near) / (p_near - p_far);
            m.m23 = 2f * p_far * p_near / (p_near - p_far);
            m.m32 = -1f;
            return m;
        }
    }
}
