// The stand-in game's world builder for the host (example and tests): terrain, characters, camera,
// gamefeel, HUD, interaction, feed, player list, sound player and the rope spool item with its tier and anchors.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Builds the scene the plug-in plays in. Load the plug-in first, then Build, so its patches see
/// the connection log wake and the GUI start, as in the game.
/// </summary>
public sealed class GameWorld
{
    public const string InteractKeyPath = "<Keyboard>/e";
    public const float InteractDistance = 2.5f;
    /// <summary>How far in front of the local player the example's teammate stands.</summary>
    public const float TeammateDistance = 2f;

    private const string LitShader = "Universal Render Pipeline/Lit";
    private const string UiShader = "UI/Default";
    private const string RopeGaugeShader = "Scouts/UI_Rope";
    private const string RopeShader = "Scouts/Rope";
    private const string TextShader = "TextMeshPro/Distance Field";
    private const string RopeCutoffProperty = "_RopeCutoff";
    private const string RopeColorProperty = "_BaseColor";
    private const float RowHeight = 40f;

    private static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");
    private static readonly int CharacterLayer = LayerMask.NameToLayer("Character");
    private static readonly int ItemLayer = LayerMask.NameToLayer("Item");

    private readonly List<Character> _characters = new List<Character>();
    private TMP_FontAsset _font;
    private Material _fontMaterial;

    static GameWorld()
    {
        PlayerLoop.OnReset += Reset;
    }

    private GameWorld()
    {
    }

    public GameObject Floor { get; private set; }
    public GameObject Wall { get; private set; }
    public MainCamera Camera { get; private set; }
    public GamefeelHandler Gamefeel { get; private set; }
    public GUIManager Gui { get; private set; }
    public Interaction Interaction { get; private set; }
    public PlayerConnectionLog ConnectionLog { get; private set; }
    public AudioLevels AudioLevels { get; private set; }
    public SFX_Player Sfx { get; private set; }
    public UI_UseItemProgress UseItemProgress { get; private set; }
    /// <summary>The game's rope spool item: a loaded prefab that sits in no scene and that no one carries.</summary>
    public Item SpoolItem { get; private set; }
    public RopeSpool Spool { get; private set; }
    public RopeTier Tier { get; private set; }
    public Character Local { get; private set; }
    /// <summary>The first character added that is not the local one.</summary>
    public Character Teammate { get; private set; }

    /// <summary>The world without characters: floor, wall, camera, HUD, interaction, feed, player list, sounds and spool.</summary>
    public static GameWorld Build()
    {
        var world = new GameWorld();
        CharacterInput.action_interact?.Dispose();
        CharacterInput.action_interact = new InputAction("Interact", binding: InteractKeyPath);
        CharacterInput.action_interact.Enable();
        world.SetUpKeySprites();

        // The floor's top is at y = 0; the wall stands to the right, clear of the view ahead.
        world.Floor = Block("Terrain Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        world.Wall = Block("Terrain Wall", new Vector3(4.5f, 3f, 2f), new Vector3(1f, 6f, 12f));

        var camera = new GameObject("MainCamera");
        camera.transform.position = new Vector3(0f, 1.65f, 0f);
        world.Camera = camera.AddComponent<MainCamera>();
        camera.AddComponent<MainCameraMovement>();
        world.Gamefeel = camera.AddComponent<GamefeelHandler>();

        world.BuildHud();
        world.Interaction = new GameObject("Interaction").AddComponent<Interaction>();
        world.Interaction.distance = InteractDistance;
        world.Sfx = new GameObject("SFX_Player").AddComponent<SFX_Player>();
        world.BuildPrefabs();
        return world;
    }

    /// <summary>
    /// Joins the room as master with a remote teammate, builds the world, puts the local character at the
    /// origin looking ahead (+z) and the teammate 2 m in front of it, facing it.
    /// </summary>
    public static GameWorld BuildExample(string localNick = "Local", string teammateNick = "Teammate")
    {
        PhotonHost.JoinRoom(localNick, master: true);
        Player remote = PhotonHost.AddRemotePlayer(teammateNick);
        GameWorld world = Build();
        world.AddCharacter(localNick, Vector3.zero, true, PhotonNetwork.LocalPlayer);
        Character teammate = world.AddCharacter(teammateNick, new Vector3(0f, 0f, TeammateDistance), false, remote);
        teammate.data.lookDirection = Vector3.back;
        return world;
    }

    /// <summary>
    /// A character standing with its feet at the point, looking along +z: body parts with colliders on the
    /// character layer, waist bones, hands, IK, a PhotonView owned by the player (none for null).
    /// </summary>
    public Character AddCharacter(string name, Vector3 feet, bool local, Player owner)
    {
        var root = new GameObject(name) { layer = CharacterLayer };
        root.transform.position = feet;
        PhotonView view = root.AddComponent<PhotonView>();
        view.OwnerActorNr = owner != null ? owner.ActorNumber : 0;
        Character character = root.AddComponent<Character>();
        CharacterRefs refs = character.refs;
        refs.view = view;
        character.input = root.AddComponent<CharacterInput>();
        refs.items = root.AddComponent<CharacterItems>();
        refs.afflictions = root.AddComponent<CharacterAfflictions>();
        refs.ragdoll = root.AddComponent<CharacterRagdoll>();
        root.AddComponent<CharacterAnimations>();
        root.AddComponent<CharacterGrabbing>();
        refs.animator = root.AddComponent<Animator>();

        Bodypart hip = AddPart(character, BodypartType.Hip, new Vector3(0f, 0.95f, 0f), 0.16f);
        Bodypart spine = AddPart(character, BodypartType.Spine, new Vector3(0f, 1.15f, 0f), 0.15f);
        Bodypart torso = AddPart(character, BodypartType.Torso, new Vector3(0f, 1.35f, 0f), 0.2f);
        Bodypart head = AddPart(character, BodypartType.Head, new Vector3(0f, 1.65f, 0f), 0.13f);
        Bodypart handRight = AddPart(character, BodypartType.Hand_R, new Vector3(0.22f, 1.15f, 0.3f), 0.05f);
        AddPart(character, BodypartType.Hand_L, new Vector3(-0.22f, 1.15f, 0.3f), 0.05f);

        // Waist bones: each arc starts at the waist centre; its child is the arc's end on the body's surface.
        Transform waistFront = Child("WaistF1", hip.transform, new Vector3(0f, 0.1f, 0f));
        Transform waistLeft = Child("WaistL1", hip.transform, new Vector3(0f, 0.1f, 0f));
        Transform waistRight = Child("WaistR1", hip.transform, new Vector3(0f, 0.1f, 0f));
        Transform frontEnd = Child("WaistF1_end", waistFront, new Vector3(0f, 0f, 0.2f));
        Transform leftEnd = Child("WaistL1_end", waistLeft, new Vector3(-0.26f, 0f, 0f));
        Transform rightEnd = Child("WaistR1_end", waistRight, new Vector3(0.26f, 0f, 0f));
        var body = Child("Body", root.transform, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMaterial = new Material(Shader.Find(LitShader)) { name = "Character" };
        body.bones = new[]
        {
            hip.transform, spine.transform, torso.transform, head.transform,
            waistFront, frontEnd, waistLeft, leftEnd, waistRight, rightEnd
        };
        refs.mainRenderer = body;

        refs.animationLookTransform = Child("AnimationLook", root.transform, new Vector3(0f, 1.55f, 0f));
        refs.animationItemTransform = Child("AnimationItem", root.transform, new Vector3(0f, 1.2f, 0.4f));
        refs.IKHandTargetRight = Child("IKHandTarget_R", root.transform, handRight.transform.localPosition);
        refs.IKHandTargetLeft = Child("IKHandTarget_L", root.transform, new Vector3(-0.22f, 1.15f, 0.3f));
        Transform rig = Child("Rig", root.transform, Vector3.zero);
        refs.ikRig = rig.gameObject.AddComponent<Rig>();
        refs.ikRight = Child("RightArmIK", rig, Vector3.zero).gameObject.AddComponent<TwoBoneIKConstraint>();
        refs.ikLeft = Child("LeftArmIK", rig, Vector3.zero).gameObject.AddComponent<TwoBoneIKConstraint>();

        _characters.Add(character);
        if (local)
        {
            Character.localCharacter = character;
            Local = character;
            if (Camera != null)
                Camera.transform.SetPositionAndRotation(head.transform.position, Quaternion.LookRotation(character.data.lookDirection));
        }
        else if (Teammate == null)
        {
            Teammate = character;
        }

        return character;
    }

    /// <summary>Clears the game's statics: characters, the local character, the singletons and the interact action.</summary>
    public static void Reset()
    {
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        GUIManager.instance = null;
        Interaction.instance = null;
        MainCamera.instance = null;
        GamefeelHandler.instance = null;
        SFX_Player.instance = null;
        CharacterInput.action_interact?.Dispose();
        CharacterInput.action_interact = null;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
    }

    private static GameObject Block(string name, Vector3 center, Vector3 size)
    {
        var block = new GameObject(name) { layer = TerrainLayer };
        block.transform.position = center;
        block.AddComponent<BoxCollider>().size = size;
        return block;
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        var child = new GameObject(name) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }

    private static Bodypart AddPart(Character character, BodypartType type, Vector3 localPosition, float radius)
    {
        Transform part = Child(type.ToString(), character.transform, localPosition);
        Bodypart bodypart = part.gameObject.AddComponent<Bodypart>();
        bodypart.partType = type;
        SphereCollider collider = part.gameObject.AddComponent<SphereCollider>();
        collider.radius = radius;
        character.refs.ragdoll.partList.Add(bodypart);
        character.refs.ragdoll.colliderList.Add(collider);
        return bodypart;
    }

    private void SetUpKeySprites()
    {
        InputSpriteData sprites = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
        if (sprites.keyboardSprites == null)
        {
            sprites.keyboardSprites = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            sprites.keyboardSprites.name = "Keyboard Sprites";
        }

        sprites.keyboardKeys.Clear();
        for (char key = 'a'; key <= 'z'; key++) sprites.keyboardKeys.Add(key.ToString());
    }

    private void BuildHud()
    {
        _font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        _font.name = "HUD Font";
        _fontMaterial = new Material(Shader.Find(TextShader)) { name = "HUD Font Material" };
        RectTransform canvas = Ui("GAME UI", null, Vector2.zero, new Vector2(1920f, 1080f));

        RectTransform reticles = Ui("Reticles", canvas, Vector2.zero, new Vector2(64f, 64f));
        var reticleMaterial = new Material(Shader.Find(UiShader)) { name = "Reticle" };
        Image reticleDefault = Picture(Ui("ReticleDefault", reticles, Vector2.zero, new Vector2(32f, 32f)), reticleMaterial);
        Image reticleRope = Picture(Ui("ReticleRope", reticles, Vector2.zero, new Vector2(40f, 40f)), reticleMaterial);
        reticleRope.gameObject.AddComponent<ScaleOnEnable>();
        reticleRope.gameObject.SetActive(false);

        RectTransform interact = Ui("Interact", canvas, new Vector2(0f, -80f), new Vector2(400f, 80f));
        TMP_Text interactName = Text(Ui("InteractName", interact, Vector2.zero, new Vector2(300f, 30f)));
        interactName.gameObject.AddComponent<LocalizedText>();
        RectTransform prompt = Ui("InteractPromptPrimary", interact, new Vector2(0f, -30f), new Vector2(300f, 30f));
        TMP_Text key = Text(Ui("Key", prompt, new Vector2(-60f, 0f), new Vector2(30f, 30f)));
        key.gameObject.AddComponent<InputIcon>();
        TMP_Text promptText = Text(Ui("Text", prompt, new Vector2(30f, 0f), new Vector2(200f, 30f)));

        RectTransform gauge = Ui("RopeGauge", canvas, new Vector2(300f, -200f), new Vector2(40f, 200f));
        UI_Rope rope = gauge.gameObject.AddComponent<UI_Rope>();
        Picture(Ui("Rope", gauge, Vector2.zero, new Vector2(20f, 200f)), new Material(Shader.Find(RopeGaugeShader)) { name = "UI_Rope" })
            .color = new Color(0.8f, 0.65f, 0.4f);
        Picture(Ui("Frame", gauge, Vector2.zero, new Vector2(40f, 200f)), reticleMaterial);
        gauge.gameObject.SetActive(false);

        RectTransform progress = Ui("UseItemProgress", canvas, Vector2.zero, new Vector2(80f, 80f));
        UseItemProgress = progress.gameObject.AddComponent<UI_UseItemProgress>();
        UseItemProgress.fill = Picture(Ui("Fill", progress, Vector2.zero, new Vector2(80f, 80f)), reticleMaterial);
        UseItemProgress.fill.gameObject.SetActive(false);

        ConnectionLog = Ui("PlayerConnectionLog", canvas, new Vector2(-700f, -300f), new Vector2(400f, 200f))
            .gameObject.AddComponent<PlayerConnectionLog>();
        AudioLevels = Ui("AudioLevels", canvas, new Vector2(-700f, 300f), new Vector2(400f, 400f))
            .gameObject.AddComponent<AudioLevels>();
        AudioLevels.sliders.Add(SliderRow((RectTransform)AudioLevels.transform));
        AudioLevels.sliderTemplate = SliderRow((RectTransform)AudioLevels.transform);

        Gui = canvas.gameObject.AddComponent<GUIManager>();
        Gui.reticleDefault = reticleDefault.gameObject;
        Gui.reticleDefaultImage = reticleDefault;
        Gui.reticleColorDefault = reticleDefault.color;
        Gui.reticleRope = reticleRope.gameObject;
        Gui.reticleList.Add(reticleDefault.gameObject);
        Gui.reticleList.Add(reticleRope.gameObject);
        Gui.interactPromptPrimary = prompt.gameObject;
        Gui.interactPromptText = promptText;
        Gui.interactNameText = interactName;
        Gui.ui_rope = rope;
    }

    /// <summary>A row of the player list: avatar, volume icon and percentage, kick button.</summary>
    private AudioLevelSlider SliderRow(RectTransform parent)
    {
        RectTransform row = Ui("AudioLevelSlider", parent, Vector2.zero, new Vector2(400f, RowHeight));
        AudioLevelSlider slider = row.gameObject.AddComponent<AudioLevelSlider>();
        RectTransform player = Ui("PlayerUI", row, new Vector2(-160f, 0f), new Vector2(RowHeight, RowHeight));
        slider.m_PlayerUI = player.gameObject.AddComponent<AudioLevelPlayerUI>();
        slider.m_PlayerUI.playerAvatar = Picture(Ui("Avatar", player, Vector2.zero, new Vector2(RowHeight, RowHeight)), null);
        slider.icon = Picture(Ui("VolumeIcon", row, new Vector2(-100f, 0f), new Vector2(24f, 24f)), null);
        slider.percent = Text(Ui("Percent", row, new Vector2(-40f, 0f), new Vector2(60f, 24f)));
        slider.percent.text = "100%";
        Ui("Kick", row, new Vector2(40f, 0f), new Vector2(60f, 24f)).gameObject.AddComponent<Peak.UI.KickButton>();
        // Shown by AudioLevels once a player is in the room.
        row.gameObject.SetActive(false);
        return slider;
    }

    /// <summary>
    /// The rope spool item and its tier's anchor prefabs, under an inactive holder kept across scene loads,
    /// as the game's loaded prefabs are.
    /// </summary>
    private void BuildPrefabs()
    {
        var holder = new GameObject("Game Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var metal = new Material(Shader.Find(LitShader)) { name = "Spool Metal" };

        Transform spoolRoot = Child("RopeSpool", holder.transform, Vector3.zero);
        spoolRoot.gameObject.layer = ItemLayer;
        SpoolItem = spoolRoot.gameObject.AddComponent<Item>();
        SpoolItem.defaultPos = new Vector3(0.05f, -0.35f, 0.45f);
        SpoolItem.defaultForward = Vector3.forward;
        Spool = spoolRoot.gameObject.AddComponent<RopeSpool>();
        Spool.segments = 40f;
        Spool.ropeSpoolTf = Visual("Spool", spoolRoot, new Vector3(0f, 0.05f, 0f), metal);
        Spool.ropeStart = Child("RopeStart", Spool.ropeSpoolTf, new Vector3(0f, 0.08f, 0.05f));
        Transform spoolBase = Visual("Base", spoolRoot, Vector3.zero, metal);
        Spool.ropeBase = Child("RopeBase", spoolBase, new Vector3(0f, 0.1f, 0.12f));
        Child("Hand_R", spoolRoot, new Vector3(0.12f, 0f, 0f));
        Child("Hand_L", spoolRoot, new Vector3(-0.12f, 0f, 0f));

        Tier = ScriptableObject.CreateInstance<RopeTier>();
        Tier.name = "Rope Tier";
        Tier.maxAnchorDistance = 6f;
        Tier.maxAnchorGhostDistance = 12f;
        Tier.ropeMaterial = new Material(Shader.Find(RopeShader)) { name = "Rope" };
        Tier.ropeMaterial.SetFloat(RopeCutoffProperty, 0f);
        Tier.ropeMaterial.SetColor(RopeColorProperty, new Color(0.6f, 0.45f, 0.3f));
        Tier.anchorPrefab = Anchor("RopeAnchor", holder.transform, metal, withCollider: true);
        Tier.anchorPreview = Anchor("RopeAnchorPreview", holder.transform, metal, withCollider: false);
        Spool.ropeTier = Tier;
    }

    /// <summary>A piton: the anchor point sticks out along its up (the surface normal), the ghost part starts hidden.</summary>
    private static GameObject Anchor(string name, Transform parent, Material metal, bool withCollider)
    {
        Transform root = Child(name, parent, Vector3.zero);
        RopeAnchor anchor = root.gameObject.AddComponent<RopeAnchor>();
        anchor.anchorPoint = Child("AnchorPoint", root, new Vector3(0f, 0.08f, 0f));
        Transform normal = Visual("Normal", root, Vector3.zero, metal);
        if (withCollider)
        {
            SphereCollider ring = Child("Ring", normal, new Vector3(0f, 0.06f, 0f)).gameObject.AddComponent<SphereCollider>();
            ring.center = new Vector3(0f, 0.02f, 0f);
            ring.radius = 0.03f;
        }

        Transform ghost = Visual("Ghost", root, Vector3.zero, new Material(Shader.Find(LitShader)) { name = "Anchor Ghost" });
        anchor.normalPart = normal.gameObject;
        anchor.ghostPart = ghost.gameObject;
        ghost.gameObject.SetActive(false);
        return root.gameObject;
    }

    private static Transform Visual(string name, Transform parent, Vector3 localPosition, Material material)
    {
        Transform visual = Child(name, parent, localPosition);
        visual.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        visual.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return visual;
    }

    private static RectTransform Ui(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var ui = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)ui.transform;
        if (parent != null)
        {
            ui.layer = parent.gameObject.layer;
            rect.SetParent(parent, false);
        }

        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static Image Picture(RectTransform rect, Material material)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        if (material != null) image.material = material;
        return image;
    }

    private TMP_Text Text(RectTransform rect)
    {
        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = _font;
        text.fontSharedMaterial = _fontMaterial;
        return text;
    }
}
