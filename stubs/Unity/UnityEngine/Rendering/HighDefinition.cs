// Stand-in for Unity: HDRP (UnityEngine.Rendering.HighDefinition). Volume components hold their
// parameters with HDRP's defaults; camera and light data, decals and custom passes keep their settings
// and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static, Dynamic }
    public enum SkyIntensityMode { Exposure, Multiplier, Lux }
    public enum EnvironmentUpdateMode { OnChanged, OnDemand, Realtime }
    public enum FogColorMode { ConstantColor, SkyColor }
    public enum ExposureMode { Fixed = 0, Automatic = 1, CurveMapping = 2, UsePhysicalCamera = 3, AutomaticHistogram = 4 }
    public enum MeteringMode { Average, Spot, CenterWeighted, MaskWeighted, ProceduralMask }
    public enum LuminanceSource { LightingBuffer, ColorBuffer }
    public enum AdaptationMode { Fixed, Progressive }
    public enum TonemappingMode { None, Neutral, ACES, Custom, External }
    public enum RayCastingMode { RayMarching, RayTracing, Mixed }
    public enum CustomPassInjectionPoint { BeforeRendering = 0, AfterOpaqueDepthAndNormal = 5, BeforePreRefraction = 4, BeforeTransparent = 1, BeforePostProcess = 2, AfterPostProcess = 3, AfterOpaqueColor = 7, BeforeSkyRendering = 6 }

    [Flags]
    public enum RenderingLayerMask
    {
        Nothing = 0,
        RenderingLayer1 = 1 << 0,
        RenderingLayer2 = 1 << 1,
        RenderingLayer3 = 1 << 2,
        RenderingLayer4 = 1 << 3,
        RenderingLayer5 = 1 << 4,
        RenderingLayer6 = 1 << 5,
        RenderingLayer7 = 1 << 6,
        RenderingLayer8 = 1 << 7,
        Everything = 0xFF
    }

    // The values are this stand-in's own: the code uses them only as indexes into the override mask.
    public enum FrameSettingsField
    {
        None = -1,
        ShadowMaps,
        ContactShadows,
        ScreenSpaceShadows,
        SSR,
        TransparentSSR,
        SSAO,
        SSGI,
        SubsurfaceScattering,
        Transmission,
        Refraction,
        Distortion,
        Decals,
        Water,
        RayTracing,
        AtmosphericScattering,
        Volumetrics,
        VolumetricClouds,
        ReflectionProbe,
        PlanarProbe,
        SkyReflection,
        DepthOfField,
        MotionBlur,
        PaniniProjection,
        Bloom,
        LensFlareScreenSpace,
        LensFlareDataDriven,
        LensDistortion,
        ChromaticAberration,
        Vignette,
        Tonemapping,
        FilmGrain,
        Dithering,
        Antialiasing,
        Postprocess,
        ExposureControl
    }

    public struct BitArray128
    {
        private ulong m_low;
        private ulong m_high;

        public bool this[uint index]
        {
            get => index < 64 ? (m_low & (1UL << (int)index)) != 0 : (m_high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64)
                    m_low = value ? m_low | (1UL << (int)index) : m_low & ~(1UL << (int)index);
                else
                    m_high = value ? m_high | (1UL << (int)(index - 64)) : m_high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;

        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;

        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public enum ClearColorMode { Sky, Color, None }

        public bool customRenderingSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public FrameSettings renderingPathCustomFrameSettings;
        public AntialiasingMode antialiasing;
        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = 1;
        public bool clearDepth = true;
        public bool stopNaNs;

        public void CopyTo(HDAdditionalCameraData data)
        {
            data.customRenderingSettings = customRenderingSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
            data.renderingPathCustomFrameSettings = renderingPathCustomFrameSettings;
            data.antialiasing = antialiasing;
            data.clearColorMode = clearColorMode;
            data.backgroundColorHDR = backgroundColorHDR;
            data.volumeLayerMask = volumeLayerMask;
            data.clearDepth = clearDepth;
            data.stopNaNs = stopNaNs;
        }
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float angularDiameter { get; set; } = 0.5f;
        public bool useRayTracedShadows { get; set; }
        public bool shadowResolutionOverride { get; private set; } = true;
        public int shadowResolutionLevel { get; private set; }

        public void SetShadowResolutionOverride(bool useOverride) => shadowResolutionOverride = useOverride;

        public void SetShadowResolutionLevel(int level) => shadowResolutionLevel = level;
    }

    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; }
        public Vector2 uvScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 uvBias { get; set; }
        public float drawDistance { get; set; } = 1000f;
        public RenderingLayerMask decalLayerMask { get; set; } = RenderingLayerMask.RenderingLayer1;
    }

    public static class HDMaterial
    {
        /// <summary>
        /// The body is empty, so a material keeps its keywords and passes unchanged; HDRP sets
        /// these up from the material's properties here.
        /// </summary>
        public static void ValidateMaterial(Material material)
        {
        }

        public static void SetSurfaceType(Material material, bool transparent)
        {
            material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
        }
    }

    public class HDCamera
    {
        public Camera camera { get; internal set; }
    }

    public struct CustomPassContext
    {
        public CommandBuffer cmd;
        public HDCamera hdCamera;
        public RTHandle cameraColorBuffer;
        public RTHandle cameraDepthBuffer;
    }

    /// <summary>
    /// This class calls only Cleanup, through Release; HDRP itself calls Setup once before the
    /// first Execute and then Execute each frame at the volume's injection point.
    /// </summary>
    public abstract class CustomPass
    {
        public enum TargetBuffer { Camera, Custom, None }
        public enum RenderQueueType { OpaqueNoAlphaTest, OpaqueAlphaTest, AllOpaque, AfterPostProcessOpaque, PreRefraction, Transparent, LowTransparent, AllTransparent, AllTransparentWithLowRes, AfterPostProcessTransparent, Overlay, All }

        public string name { get; set; } = "Custom Pass";
        public bool enabled = true;
        public TargetBuffer targetColorBuffer;
        public TargetBuffer targetDepthBuffer;
        public ClearFlag clearFlags;

        protected virtual bool executeInSceneView => true;

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
        }

        protected abstract void Execute(CustomPassContext ctx);

        protected virtual void Cleanup()
        {
        }

        internal void Release() => Cleanup();
    }

    public class DrawRenderersCustomPass : CustomPass
    {
        public enum OverrideMaterialMode { None, Material, Shader }

        public RenderQueueType renderQueueType = RenderQueueType.AllOpaque;
        public LayerMask layerMask = 1;
        public bool overrideDepthState;
        public CompareFunction depthCompareFunction = CompareFunction.LessEqual;
        public bool depthWrite = true;
        public OverrideMaterialMode overrideMode = OverrideMaterialMode.Material;
        public Shader overrideShader;
        public string overrideShaderPassName = "Forward";

        /// <summary>
        /// The body is empty, so nothing is drawn; HDRP draws the renderers in the layer mask and
        /// render queue with the override material or shader here.
        /// </summary>
        protected override void Execute(CustomPassContext ctx)
        {
        }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public Camera targetCamera;
        public List<CustomPass> customPasses = new List<CustomPass>();

        internal override void ResetCopy()
        {
            base.ResetCopy();
            customPasses = new List<CustomPass>(customPasses);
        }

        private void OnDestroy()
        {
            foreach (CustomPass pass in customPasses)
                pass?.Release();
        }
    }

    public sealed class FogColorParameter : VolumeParameter<FogColorMode>
    {
        public FogColorParameter(FogColorMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class ExposureModeParameter : VolumeParameter<ExposureMode>
    {
        public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class MeteringModeParameter : VolumeParameter<MeteringMode>
    {
        public MeteringModeParameter(MeteringMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class LuminanceSourceParameter : VolumeParameter<LuminanceSource>
    {
        public LuminanceSourceParameter(LuminanceSource value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class AdaptationModeParameter : VolumeParameter<AdaptationMode>
    {
        public AdaptationModeParameter(AdaptationMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class HDRACESPresetParameter : VolumeParameter<HDRACESPreset>
    {
        public HDRACESPresetParameter(HDRACESPreset value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class EnvUpdateParameter : VolumeParameter<EnvironmentUpdateMode>
    {
        public EnvUpdateParameter(EnvironmentUpdateMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class SkyIntensityParameter : VolumeParameter<SkyIntensityMode>
    {
        public SkyIntensityParameter(SkyIntensityMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class SkyAmbientModeParameter : VolumeParameter<SkyAmbientMode>
    {
        public SkyAmbientModeParameter(SkyAmbientMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class RayCastingModeParameter : VolumeParameter<RayCastingMode>
    {
        public RayCastingModeParameter(RayCastingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public FogColorParameter colorMode = new FogColorParameter(FogColorMode.SkyColor);
        public ColorParameter color = new ColorParameter(Color.gray, true, false, true);
        public ClampedFloatParameter mipFogMaxMip = new ClampedFloatParameter(0.5f, 0f, 1f);
        public MinFloatParameter maxFogDistance = new MinFloatParameter(5000f, 0f);
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maximumHeight = new FloatParameter(50f);
    }

    public sealed class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public MeteringModeParameter meteringMode = new MeteringModeParameter(MeteringMode.CenterWeighted);
        public LuminanceSourceParameter luminanceSource = new LuminanceSourceParameter(LuminanceSource.ColorBuffer);
        public FloatParameter fixedExposure = new FloatParameter(0f);
        public FloatParameter compensation = new FloatParameter(0f);
        public FloatParameter limitMin = new FloatParameter(-1f);
        public FloatParameter limitMax = new FloatParameter(14f);
        public FloatRangeParameter histogramPercentages = new FloatRangeParameter(new Vector2(40f, 90f), 0f, 100f);
        public AdaptationModeParameter adaptationMode = new AdaptationModeParameter(AdaptationMode.Progressive);
        public MinFloatParameter adaptationSpeedDarkToLight = new MinFloatParameter(3f, 0.001f);
        public MinFloatParameter adaptationSpeedLightToDark = new MinFloatParameter(1f, 0.001f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
        public HDRACESPresetParameter acesPreset = new HDRACESPresetParameter(HDRACESPreset.ACES1000Nits);
        public BoolParameter detectPaperWhite = new BoolParameter(false);
        public ClampedFloatParameter paperWhite = new ClampedFloatParameter(300f, 0f, 400f);
        public BoolParameter detectBrightnessLimits = new BoolParameter(true);
        public ClampedFloatParameter minNits = new ClampedFloatParameter(0.005f, 0f, 50f);
        public ClampedFloatParameter maxNits = new ClampedFloatParameter(1000f, 0f, 5000f);
    }

    public sealed class Bloom : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
    }

    public sealed class ColorCurves : VolumeComponent
    {
        /// <summary>
        /// The master curve starts as null here, while HDRP's starts as a straight curve from (0,
        /// 0) to (1, 1), so code that reads it before setting one gets null.
        /// </summary>
        public TextureCurveParameter master = new TextureCurveParameter(null);
    }

    public sealed class IndirectLightingController : VolumeComponent
    {
        public MinFloatParameter indirectDiffuseLightingMultiplier = new MinFloatParameter(1f, 0f);
    }

    public sealed class VisualEnvironment : VolumeComponent
    {
        public NoInterpIntParameter skyType = new NoInterpIntParameter(0);
        public SkyAmbientModeParameter skyAmbientMode = new SkyAmbientModeParameter(SkyAmbientMode.Dynamic);
    }

    public sealed class HDShadowSettings : VolumeComponent
    {
        public NoInterpMinFloatParameter maxShadowDistance = new NoInterpMinFloatParameter(500f, 0f);
        public NoInterpClampedIntParameter cascadeShadowSplitCount = new NoInterpClampedIntParameter(4, 1, 4);
    }

    public abstract class SkySettings : VolumeComponent
    {
        public SkyIntensityParameter skyIntensityMode = new SkyIntensityParameter(SkyIntensityMode.Exposure);
        public MinFloatParameter multiplier = new MinFloatParameter(1f, 0f);
        public MinFloatParameter upperHemisphereLuxValue = new MinFloatParameter(1f, 0f);
        public MinFloatParameter desiredLuxValue = new MinFloatParameter(20000f, 0f);
        public EnvUpdateParameter updateMode = new EnvUpdateParameter(EnvironmentUpdateMode.OnChanged);
    }

    public sealed class HDRISky : SkySettings
    {
        public CubemapParameter hdriSky = new CubemapParameter(null);
    }

    public sealed class ScreenSpaceReflection : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(true);
        public RayCastingModeParameter tracing = new RayCastingModeParameter(RayCastingMode.RayMarching);
    }

    public sealed class GlobalIllumination : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public RayCastingModeParameter tracing = new RayCastingModeParameter(RayCastingMode.RayMarching);
    }

    public sealed class ScreenSpaceAmbientOcclusion : VolumeComponent
    {
        public BoolParameter rayTracing = new BoolParameter(false);
    }

    public sealed class ContactShadows : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
    }

    public sealed class RecursiveRendering : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public ClampedIntParameter maxDepth = new ClampedIntParameter(4, 1, 10);
        public ClampedFloatParameter minSmoothness = new ClampedFloatParameter(0.5f, 0f, 1f);
        public MinFloatParameter rayLength = new MinFloatParameter(10f, 0f);
        public LayerMaskParameter layerMask = new LayerMaskParameter(-1);
    }
}
