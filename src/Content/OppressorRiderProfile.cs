using RoR2;
using UnityEngine;

namespace OppressorMk2.Content
{
/// <summary>
/// Per-survivor visual data for the rider seated on the Oppressor bike.
/// </summary>
public sealed class OppressorRiderProfile
{
    /// <summary>
    /// Unset fields keep their defaults: SeatOffset is zero, HideChildSubstrings is null, and the
    /// seating fields below use their initializers, for example feet 0.3 behind and 0.08 below the
    /// hips.
    /// </summary>
    public int SkinIndex;
    public string Id;
    public string DisplayName;
    public string BodyName;
    public Color AccentColor;
    public Color SecondaryAccent;
    public Vector3 SeatOffset;
    public string[] HideChildSubstrings;

    /// <summary>Uniform scale applied to the driven bike and its rider rig.</summary>
    public float ModelScale = 1f;

    /// <summary>Torso lean from hip pivot toward the handlebars (degrees, local +X).</summary>
    public float TorsoForwardLeanDeg = 34f;

    /// <summary>Foot spread from hip pivots along the bike lateral axis.</summary>
    public float FootSpreadX = 0.23f;

    /// <summary>Foot offset from hip pivots along the bike forward axis on the pegs.</summary>
    public float FootForwardZ = -0.3f;

    /// <summary>Foot height relative to hip pivots along torso-up (negative = lower on pegs).</summary>
    public float FootHeightY = -0.08f;

    /// <summary>Knee bulge outward from the hip-to-foot line.</summary>
    public float KneeSpreadX = 0.27f;
}
}
