/*
 * Loads every embedded asset in the constructor: three centered sprites, two audio clips through
 * WavReader, a mipmapped knurl texture, and the carabiner mesh. The mesh is read by ObjMeshReader
 * into four submeshes and wrapped in CarabinerModel. Each resource is found by a fixed prefix plus
 * its file name, and a missing one throws. After construction the assets are only read through
 * getter-only properties.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Velvinex.Plugin.Data;

public sealed class PelrirexAssets
{
    /// <summary>
    /// Prepended to each file name, e.g. "Velvinex.Assets.carabiner.obj".
    /// </summary>
    private const string ResourcePrefix = "Velvinex.Assets.";
    private const string ReticleFile = "carabiner_reticle.png";
    private const string HookIndicatorFile = "hook_indicator.png";
    private const string HookRetractFile = "hook_retract.png";
    private const string LockFile = "carabiner_lock.wav";
    private const string UnlockFile = "carabiner_unlock.wav";
    private const string CarabinerFile = "carabiner.obj";
    private const string BodyMaterial = "Carabiner_Metal";
    private const string GateMaterial = "Carabiner_Gate";
    private const string SleeveMaterial = "Carabiner_Sleeve";
    private const string BoltMaterial = "Carabiner_Bolt";
    private const string KnurlFile = "carabiner_knurl.png";

    /// <summary>
    /// Half of each axis, so sprites pivot on their center.
    /// </summary>
    private const float CenterPivot = 0.5f;

    private readonly Assembly _assembly;

    public PelrirexAssets(Assembly assembly)
    {
        _assembly = assembly;
        var sound = new WavReader();
        ReticleSprite = LoadSprite(ReticleFile);
        HookIndicatorSprite = LoadSprite(HookIndicatorFile);
        HookRetractSprite = LoadSprite(HookRetractFile);
        LockClip = sound.Read(ReadResource(LockFile), Path.GetFileNameWithoutExtension(LockFile));
        UnlockClip = sound.Read(ReadResource(UnlockFile), Path.GetFileNameWithoutExtension(UnlockFile));
        var obj = Encoding.UTF8.GetString(ReadResource(CarabinerFile));
        // This order is the submesh order in CarabinerModel: body 0, gate 1, sleeve 2, bolt 3.
        // Since each material gets its own one-name group, faces with an unlisted material land in
        // the bolt submesh.
        var submeshes = new[] { BodyMaterial, GateMaterial, SleeveMaterial, BoltMaterial };
        // Mipmapped because it textures the mesh; sprites load without mipmaps.
        KnurlTexture = LoadTexture(KnurlFile, mipmaps: true);
        Carabiner = new CarabinerModel(new ObjMeshReader().Read(obj, Path.GetFileNameWithoutExtension(CarabinerFile),
            submeshes.Select(material => new[] { material }).ToArray()));
    }

    public Sprite ReticleSprite { get; }
    public Sprite HookIndicatorSprite { get; }
    public Sprite HookRetractSprite { get; }
    public AudioClip LockClip { get; }
    public AudioClip UnlockClip { get; }
    public CarabinerModel Carabiner { get; }
    public Texture2D KnurlTexture { get; }

    private Sprite LoadSprite(string file)
    {
        var texture = LoadTexture(file, mipmaps: false);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(CenterPivot, CenterPivot));
    }

    private Texture2D LoadTexture(string file, bool mipmaps)
    {
        // The 2x2 size is only a placeholder; LoadImage replaces the size and pixels with the
        // decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
        texture.name = Path.GetFileNameWithoutExtension(file);
        texture.LoadImage(ReadResource(file));
        return texture;
    }

    private byte[] ReadResource(string file)
    {
        using (var stream = _assembly.GetManifestResourceStream(ResourcePrefix + file))
        {
            if (stream == null)
            {
                // A missing resource throws from the constructor, so no PelrirexAssets exists with
                // only some of its assets.
                throw new FileNotFoundException($"{nameof(PelrirexAssets)}: embedded asset is missing: " + file);
            }
            // Copying through a MemoryStream yields the whole resource as one array without
            // needing its length in advance.
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
