using UnityEngine;

namespace Demech2
{
    /// <summary>Sound lookups by name.</summary>
    public interface ISoundHost
    {
        /// <summary>
        /// Two separate lookups; results may differ between the libraries for the same name.
        /// </summary>
        int FindSoundByName(string p_name);               // GetSoundByName (AudioManager lookup)
        int FindSoundResource(string p_name);             // SoundLib lookup
    }

    /// <summary>Named steering values and key presses of one player.</summary>
    public interface IPlayerSteering
    {
        /// <summary>
        /// Steering values are keyed by name, so an unknown name behaves as the implementation
        /// decides.
        /// </summary>
        int this[string p_name] { get; set; }
        bool Pressed(string p_name);
    }

    /// <summary>Shape drawing, palette and timing services for the Sup animation player.</summary>
    public interface ISupAnimHost
    {
        bool HasShape { get; }
        int ShapeFrameCount();
        void DrawShape(bool p_dropship, int p_frame, int p_x, int p_y);
        /// <summary>
        /// Palettes are raw byte arrays.
        /// </summary>
        void ShapePalette(byte[] p_palette);
        void ClearPage();
        void Realize(byte[] p_palette);
        float RealTime { get; }
        /// <summary>
        /// True when the host reserves the low palette entries, so animation palettes should not
        /// overwrite them.
        /// </summary>
        bool OwnsFirstColors { get; }
    }
}
