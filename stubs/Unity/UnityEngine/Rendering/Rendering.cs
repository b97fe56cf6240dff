// Stand-in for Unity: UnityEngine.Rendering. Volumes keep their components and parameter values;
// command buffers, render contexts and camera hooks draw nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum IndexFormat { UInt16, UInt32 }

    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    [Flags]
    public enum ClearFlag { None = 0, Color = 1, Depth = 2, Stencil = 4, DepthStencil = Depth | Stencil, ColorStencil = Color | Stencil, All = Color | Depth | Stencil }

    public enum HDRACESPreset { ACES1000Nits = 3, ACES2000Nits = 4, ACES4000Nits = 5 }

    public enum DynamicResScalePolicyType { ReturnsPercentage, ReturnsMinMaxLerpFactor }

    public delegate float PerformDynamicRes();

    public struct ScriptableRenderContext
    {
    }

    public struct BatchMaterialID
    {
        public uint value;
    }

    public struct BatchMeshID
    {
        public uint value;
    }

    public struct RenderTargetIdentifier
    {
        private readonly Texture m_texture;

        public RenderTargetIdentifier(Texture p_texture)
        {
            m_texture = p_texture;
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    public class RTHandle
    {
    }

    public static class RenderPipelineManager
    {
        // No camera ever renders here, so these are never raised.
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public class CommandBuffer
    {
        public string name { get; set; }

        public void Clear()
        {
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1,
            MaterialPropertyBlock properties = null)
        {
        }

        public void Release()
        {
        }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            // A null shader gives null with no message here, while Unity's version also logs an
            // error; a material made here is not marked hidden and unsaved as Unity marks it.
            return shader == null ? null : new Material(shader);
        }

        public static void SetRenderTarget(CommandBuffer cmd, RTHandle colorBuffer, RTHandle depthBuffer,
            ClearFlag clearFlag = ClearFlag.None, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1)
        {
        }

        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material,
            MaterialPropertyBlock properties = null, int shaderPassId = 0)
        {
        }

        public static void Destroy(Object obj)
        {
            if (obj != null)
                Object.Destroy(obj);
        }
    }

    public static class DynamicResolutionHandler
    {
        internal static PerformDynamicRes s_scaler;
        internal static DynamicResScalePolicyType s_policy;

        /// <summary>
        /// The scaler and policy are only stored and never called, so the render scale never
        /// changes, unlike Unity, which queries the scaler each frame while dynamic resolution is
        /// on.
        /// </summary>
        public static void SetDynamicResScaler(PerformDynamicRes scaler,
            DynamicResScalePolicyType scalerType = DynamicResScalePolicyType.ReturnsMinMaxLerpFactor)
        {
            s_scaler = scaler;
            s_policy = scalerType;
        }
    }

    public class TextureCurve
    {
        private readonly AnimationCurve m_curve;

        public TextureCurve(AnimationCurve baseCurve, float zeroValue, bool loop, in Vector2 bounds)
        {
            m_curve = baseCurve;
            this.zeroValue = zeroValue;
            this.loop = loop;
            this.bounds = bounds;
        }

        public float zeroValue { get; }
        public bool loop { get; }
        public Vector2 bounds { get; }
    }

    public abstract class VolumeParameter
    {
        public virtual bool overrideState { get; set; }

        public abstract void SetValue(VolumeParameter parameter);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        /// <summary>
        /// This assigns through value, so a clamped or minimum parameter clamps x here, unlike
        /// Unity, where Override writes the stored value directly.
        /// </summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override void SetValue(VolumeParameter parameter)
        {
            m_Value = ((VolumeParameter<T>)parameter).m_Value;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class NoInterpIntParameter : VolumeParameter<int>
    {
        public NoInterpIntParameter(int value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min;
        public int max;

        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }
    }

    public class NoInterpClampedIntParameter : VolumeParameter<int>
    {
        public int min;
        public int max;

        public NoInterpClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Max(value, min);
        }
    }

    public class NoInterpMinFloatParameter : VolumeParameter<float>
    {
        public float min;

        public NoInterpMinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Max(value, min);
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }
    }

    public class FloatRangeParameter : VolumeParameter<Vector2>
    {
        public float min;
        public float max;

        public FloatRangeParameter(Vector2 value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override Vector2 value
        {
            get => m_Value;
            set => m_Value = new Vector2(Mathf.Max(value.x, min), Mathf.Min(value.y, max));
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
        {
        }

        /// <summary>
        /// hdr, showAlpha and showEyeDropper are dropped here, while Unity's ColorParameter keeps
        /// them as public fields.
        /// </summary>
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false)
            : base(value, overrideState)
        {
        }
    }

    public class LayerMaskParameter : VolumeParameter<LayerMask>
    {
        public LayerMaskParameter(LayerMask value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class CubemapParameter : VolumeParameter<Texture>
    {
        public CubemapParameter(Texture value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class TextureCurveParameter : VolumeParameter<TextureCurve>
    {
        public TextureCurveParameter(TextureCurve value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    /// <summary>A set of volume parameters: its parameters are its VolumeParameter fields, in declaration order.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>
        /// The list is rebuilt by reflection on every read, not collected once when the component
        /// is enabled as in Unity. Base-class parameters come first, and each class's parameters
        /// are in declaration order.
        /// </summary>
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                List<VolumeParameter> list = new List<VolumeParameter>();
                CollectParameters(this, list);
                return list.AsReadOnly();
            }
        }

        private static void CollectParameters(object p_owner, List<VolumeParameter> p_list)
        {
            foreach (FieldInfo field in ParameterFields(p_owner.GetType()))
            {
                if (field.GetValue(p_owner) is VolumeParameter parameter)
                    p_list.Add(parameter);
            }
        }

        private static IEnumerable<FieldInfo> ParameterFields(Type p_type)
        {
            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type type = p_type; type != null && type != typeof(VolumeComponent); type = type.BaseType)
            {
                List<FieldInfo> own = new List<FieldInfo>();
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType))
                        own.Add(field);
                }
                own.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                fields.InsertRange(0, own);
            }
            return fields;
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter parameter in parameters)
                parameter.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            return (T)Add(typeof(T), overrides);
        }

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type))
                throw new InvalidOperationException("Component already exists in the volume");
            VolumeComponent component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public bool Has(Type type) => components.Exists(c => c != null && c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent existing in components)
            {
                if (existing != null && existing.GetType() == typeof(T))
                {
                    component = (T)existing;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;

        public VolumeProfile profile
        {
            // This returns the shared profile itself, so edits through it reach every volume using
            // that asset. In Unity, reading profile makes and keeps a copy of sharedProfile for
            // this volume.
            get => sharedProfile;
            set => sharedProfile = value;
        }
    }
}
