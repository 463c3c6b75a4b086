/*
 * Builds and caches the materials for carabiner renderers. For makes one body material per colour
 * and ForHook makes a single hook material. Both pass through Assemble, which creates the gate,
 * sleeve and bolt materials on first use and appends them. Every material comes from Create, which
 * fills all of the game shader's colour and smoothness slots with one flat value; only the sleeve
 * adds the knurl texture given to the constructor.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// Carabiner materials: the body colour is given per item, the gate, sleeve and bolt materials are shared.
/// </summary>
[PublicAPI]
public sealed class CarabinerMaterials
{
    private const string GameShader = "W/Peak_Standard";
    private const string FallbackShader = "Universal Render Pipeline/Lit";

    private const string TextureProperty = "_BaseTexture";
    private const string TextureAmountProperty = "_BaseTexAmount";
    private const string VertexColorProperty = "_VertexColorAmount";
    private const string MetallicProperty = "_BaseMetallic";
    private const string SecondUvProperty = "_UseUV2";

    private const float BodyMetallic = 0.15f;
    private const float BodySmoothness = 0.35f;
    private const float BodySaturation = 1f;
    /// <summary>
    /// Colours whose saturation is below this count as grey, and Saturate leaves them unchanged.
    /// </summary>
    private const float GreyLimit = 0.15f;

    private const float MetalMetallic = 0.8f;
    private const float MetalSmoothness = 0.7f;

    // the sleeve is plastic with a knurled colour texture, not brushed metal
    private const float SleeveMetallic = 0f;
    private const float SleeveSmoothness = 0.35f;

    /// <summary>
    /// Create writes the same colour into all four of these slots and the smoothness into all four
    /// of the next array, so the palette shows one flat colour whichever slot it samples.
    /// </summary>
    private static readonly string[] ColorProperties = ["_BaseColor", "_Color1", "_Color2", "_Color3"];
    private static readonly string[] SmoothProperties = ["_BaseSmooth", "_Smooth1", "_Smooth2", "_Smooth3"];

    private static readonly Color MetalColor = new(0.82f, 0.84f, 0.88f);
    private static readonly Color BoltColor = new(0.20f, 0.20f, 0.22f);
    private static readonly Color HookColor = new(0.52f, 0.54f, 0.58f);

    private readonly Texture2D _knurl;
    /// <summary>
    /// Keyed by the colour as passed in, before saturating, so repeated requests with the same
    /// input colour share one material.
    /// </summary>
    private readonly Dictionary<Color, Material> _bodies = new();

    private Material _gate;
    private Material _sleeve;
    private Material _bolt;
    private Material _hook;

    public CarabinerMaterials(Texture2D knurl)
    {
        _knurl = knurl;
    }

    /// <summary>
    /// The body material first, then the shared gate, sleeve and bolt materials.
    /// </summary>
    public Material[] For(Color body)
    {
        if (!_bodies.TryGetValue(body, out var material))
        {
            material = Create(Saturate(body), BodyMetallic, BodySmoothness);
            _bodies[body] = material;
        }

        // The returned array is new on each call, but its last three entries are the same Material
        // instances for every carabiner, so changing one of them changes all of them.
        return Assemble(material);
    }

    public Material[] ForHook()
    {
        // The hook fills the body slot with a metal finish instead of a coloured one.
        _hook ??= Create(HookColor, MetalMetallic, MetalSmoothness);

        return Assemble(_hook);
    }

    private Material[] Assemble(Material material)
    {
        _gate ??= Create(MetalColor, MetalMetallic, MetalSmoothness);
        _sleeve ??= CreateKnurled();
        _bolt ??= Create(BoltColor, MetalMetallic, MetalSmoothness);

        return [material, _gate, _sleeve, _bolt];
    }

    /// <summary>
    /// Punchy bright colours; greys stay as they are.
    /// </summary>
    private Color Saturate(Color color)
    {
        Color.RGBToHSV(color, out var hue, out var saturation, out var value);

        // Example: (0.8, 0.4, 0.4) has saturation 0.5, so it becomes hue 0, saturation 1, value
        // 0.8, giving (0.8, 0, 0). A near grey such as (0.5, 0.5, 0.52) has saturation below 0.15
        // and comes back unchanged.
        return saturation < GreyLimit ? color : Color.HSVToRGB(hue, BodySaturation, value);
    }

    private Material CreateKnurled()
    {
        var material = Create(Color.white, SleeveMetallic, SleeveSmoothness);
        material.SetTexture(TextureProperty, _knurl);
        // Create sets the texture amount to 0 for flat materials, so this line must come after
        // Create for the knurl to show.
        material.SetFloat(TextureAmountProperty, 1f);

        return material;
    }

    /// <summary>
    /// The game's own palette shader, flat coloured. Falls back to plain URP Lit so the mod never shows up pink.
    /// </summary>
    private Material Create(Color color, float metallic, float smoothness)
    {
        var shader = Shader.Find(GameShader);
        if (shader == null)
        {
            Debug.LogWarning($"{nameof(CarabinerMaterials)}: {GameShader} not found, using {FallbackShader}");

            // On this path the material gets only the colour; metallic and smoothness are not
            // applied.
            return new Material(Shader.Find(FallbackShader)) { color = color };
        }

        var material = new Material(shader);
        material.SetFloat(TextureAmountProperty, 0f);
        material.SetFloat(VertexColorProperty, 0f);
        material.SetFloat(SecondUvProperty, 0f);
        material.SetFloat(MetallicProperty, metallic);

        foreach (var property in ColorProperties)
        {
            material.SetColor(property, color);
        }

        foreach (var property in SmoothProperties)
        {
            material.SetFloat(property, smoothness);
        }

        return material;
    }
}
