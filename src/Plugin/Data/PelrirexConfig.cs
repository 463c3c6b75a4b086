/*
 * Binds every setting of the rope mod to a BepInEx ConfigFile in the constructor, grouped into
 * sections (Input, Rope, Stability, Hanging, Hook, Knockdown, Visual, Performance, Debug), and
 * exposes them to the rest of the plugin. Settings that other code reads or edits as entries are
 * public ConfigEntry properties. The rope and segment tuning is held in private entries and
 * surfaced as plain values through IRopeSettings and ISegmentSettings, each read returning the
 * entry's current Value. Debug entries are bound only when BuildFlavor.HasDebugTools is set. After
 * all bindings, the constructor clears file entries that no Bind call claimed and saves the file.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Velvinex.Core.Data;
using System.Collections.Generic;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Both interfaces are met by the expression-bodied properties at the end, which read .Value on
/// every access rather than caching, so a value changed in the file or the settings window is seen
/// on the next read.
/// </summary>
public sealed class PelrirexConfig : IRopeSettings, ISegmentSettings
{
    private const string InputSection = "Input";
    private const string RopeSection = "Rope";
    private const string StabilitySection = "Stability";
    private const string HangingSection = "Hanging";
    private const string HookSection = "Hook";
    private const string KnockdownSection = "Knockdown";
    private const string VisualSection = "Visual";
    private const string PerformanceSection = "Performance";
    private const string DebugSection = "Debug";
    /// <summary>
    /// Upper bound of the per-rope bone ranges (FixedSegments and AutoMaxSegments), both 4..64;
    /// BudgetLimit bounds the shared SegmentBudget to 4..1024.
    /// </summary>
    private const int SegmentLimit = 64;
    private const int BudgetLimit = 1024;
    /// <summary>
    /// Must match the name of ConfigFile's non-public property that DropRemovedSettings reads
    /// through reflection.
    /// </summary>
    private const string OrphanedEntriesProperty = "OrphanedEntries";
    /// <summary>
    /// Default for ConfigEditorKey in the debug build only; the release build binds it to an empty
    /// string.
    /// </summary>
    private const string DebugWindowKey = "<Keyboard>/f7";
    /// <summary>
    /// Upper bound of TestDummyCount's range 1..16.
    /// </summary>
    private const int MaxTestDummies = 16;

    /// <summary>
    /// Private backing entries for values exposed only through the interfaces; _maxLength is the
    /// one also handed out as an entry, via MaxLengthEntry.
    /// </summary>
    private readonly ConfigEntry<float> _minLength;
    private readonly ConfigEntry<float> _maxLength;
    private readonly ConfigEntry<float> _reelSpeed;
    private readonly ConfigEntry<float> _armStrength;
    private readonly ConfigEntry<float> _reelStaminaPerMeter;
    private readonly ConfigEntry<float> _stiffness;
    private readonly ConfigEntry<float> _damping;
    private readonly ConfigEntry<float> _maxPull;
    private readonly ConfigEntry<float> _snapDistance;
    private readonly ConfigEntry<float> _braceResistance;
    private readonly ConfigEntry<float> _groupBonus;
    private readonly ConfigEntry<float> _chainSupport;
    private readonly ConfigEntry<float> _maxStability;
    private readonly ConfigEntry<float> _tieHoldSeconds;
    private readonly ConfigEntry<float> _untieHoldSeconds;
    private readonly ConfigEntry<SegmentMode> _segmentMode;
    private readonly ConfigEntry<int> _fixedSegments;
    private readonly ConfigEntry<int> _segmentBudget;
    private readonly ConfigEntry<int> _autoMaxSegments;
    private readonly ConfigEntry<float> _segmentLength;

    /// <summary>
    /// All Bind calls run here, and DropRemovedSettings must stay last: an entry bound after it
    /// would find its saved value already cleared and start from its default.
    /// </summary>
    public PelrirexConfig(ConfigFile file)
    {
        // Kept so callers can reach the same file these entries are bound to.
        File = file;

        // Keys are input-system path strings. LinkKey and PullKey share G by default; the
        // descriptions explain how context tells them apart.
        LinkKey = file.Bind(InputSection, "LinkKey", "<Keyboard>/g", "Look at a player and hold to tie or untie.");
        PullKey = file.Bind(InputSection, "PullKey", "<Keyboard>/g", "While holding a rope, hold to reel it in. Looking at an untied player, the link key ties instead.");
        // UnwindKey and AnchorKey share T by default, which is the overlap the two descriptions
        // spell out.
        UnwindKey = file.Bind(InputSection, "UnwindKey", "<Keyboard>/t", "While holding a rope, hold to let it out. If it is the same key as AnchorKey, it does not place or take back the wall hook while you hold a rope.");
        AnchorKey = file.Bind(InputSection, "AnchorKey", "<Keyboard>/t", "Hold to aim a wall hook, release to set it (tied to you). Press again to take it back. Ignored while holding a rope if UnwindKey is the same key.");
        LinkAimAngle = file.Bind(InputSection, "LinkAimAngle", 12f, "Max angle between view direction and the player (degrees).");
        RopeAimReach = file.Bind(InputSection, "RopeAimReach", 2.5f, "Max distance to the rope you grab with the interact key (meters).");
        RopeAimTolerance = file.Bind(InputSection, "RopeAimTolerance", 0.25f, "How close the view ray must pass the rope to aim at it (meters).");
        // Tie and untie hold times sit in private entries and are read through TieHoldSeconds and
        // UntieHoldSeconds.
        _tieHoldSeconds = file.Bind(InputSection, "TieHoldSeconds", 0.8f, "How long to hold LinkKey while looking at a player to tie.");
        _untieHoldSeconds = file.Bind(InputSection, "UntieHoldSeconds", 1.2f, "How long to hold LinkKey while looking at a tied player to untie.");

        // LockLinks and AllowHooks are public entries, since their descriptions say the host can
        // switch them during play with the matching key.
        LockLinks = file.Bind(RopeSection, "LockLinks", false, "Lock ties: nobody can tie or untie with the link key (G), everyone stays tied as they are. Host value is used for everyone and can be switched during the game. Deaths, players leaving and SnapDistance still untie.");
        // An empty string is the "no key" value, as the description states; the same convention
        // holds for AllowHooksKey and ConfigEditorKey.
        LockLinksKey = file.Bind(RopeSection, "LockLinksKey", string.Empty, "Host only: press to switch LockLinks during the game. Empty = no key. Example: <Keyboard>/f9.");
        _minLength = file.Bind(RopeSection, "MinLength", 0.1f, "Shortest rope length after reeling in (meters).");
        _maxLength = file.Bind(RopeSection, "MaxLength", 14f, "Full rope length for everyone in the lobby (meters). A loose rope is always this long, reeling shortens it only while held. Host value is used.");
        _reelSpeed = file.Bind(RopeSection, "ReelSpeed", 10f, "Reel speed in meters per second at full wheel speed (wheel speed is smoothed like the vanilla rope spool).");
        _armStrength = file.Bind(RopeSection, "ArmStrength", 90f, "Arm strength: reeling in slows down as rope load grows; at this load and above it crawls at the minimum speed. Teammates holding ropes to the same player add to it (first +60%, each next two thirds of the previous).");
        _reelStaminaPerMeter = file.Bind(RopeSection, "ReelStaminaPerMeter", 0.05f, "Stamina (full bar = 1) spent per meter reeled in at ArmStrength load. Slack rope is free, reeling out is free.");
        _stiffness = file.Bind(RopeSection, "Stiffness", 60f, "Pull acceleration per meter of overstretch.");
        _damping = file.Bind(RopeSection, "Damping", 6f, "Damping of the speed moving away from the partner.");
        _maxPull = file.Bind(RopeSection, "MaxPull", 80f, "Max pull acceleration from one rope.");
        // HaulStiffness is a public entry, unlike Stiffness, which reaches the core only as a
        // value through IRopeSettings.
        HaulStiffness = file.Bind(RopeSection, "HaulStiffness", 180f, "Stiffness of your rope while the teammate holding it reels you in: the rope stretches less and pulls you up more firmly. Same idea as Stiffness.");
        _snapDistance = file.Bind(RopeSection, "SnapDistance", 60f, "Rope unties when partners are farther than this (teleports, respawns).");

        _braceResistance = file.Bind(StabilitySection, "BraceResistance", 0.8f, "Share of rope pull ignored while holding a rope on the ground (0..1).");
        _groupBonus = file.Bind(StabilitySection, "GroupBonus", 0.25f, "Each other bracing player in the same tied group removes this share of the remaining pull.");
        _chainSupport = file.Bind(StabilitySection, "ChainSupport", 0.6f, "How much the player holding your rope passes their own stability to you.");
        _maxStability = file.Bind(StabilitySection, "MaxStability", 0.97f, "Upper cap of stability, so a braced player can still be moved.");

        HangAirTimeCap = file.Bind(HangingSection, "HangAirTimeCap", 0.3f, "While a taut rope holds you up, PEAK air time (and its growing gravity) is capped to this many seconds.");
        SupportLoadThreshold = file.Bind(HangingSection, "SupportLoadThreshold", 3f, "Upward rope pull needed to count as hanging on the rope.");
        LedgePush = file.Bind(HangingSection, "LedgePush", 10f, "When a pulled rope holds you stuck under a ledge (in the air, barely moving for 0.3 s), the pull stops pressing you into the wall and pushes you off it this hard, so you swing around the ledge. 0 = off.");
        ClimbHaulForce = file.Bind(HangingSection, "ClimbHaulForce", 70f, "While you climb a wall and the teammate holding your taut rope reels it in, the rope drags you along the wall toward them like the game's helping hand (same force at 70). 0 = off.");
        MantleStep = file.Bind(HangingSection, "MantleStep", 0.8f, "Help onto the edge: when a held rope hauls you up and you get stuck just under the edge, you are pushed onto a floor this far past the edge, toward the puller (meters).");
        MantlePush = file.Bind(HangingSection, "MantlePush", 30f, "Help onto the edge: how hard you are pushed onto that floor. 0 = off.");
        AutoHandUp = file.Bind(HangingSection, "AutoHandUp", true, "Auto hand-up: while you reel in a teammate who hangs helpless on your rope (in the air or passed out) and they come within 3.5 m in front of you, you let go of the rope and reach out like holding the right mouse button, pulling them up the game's way until they stand.");
        FreeWhenPulled = file.Bind(HangingSection, "FreeWhenPulled", true, "When a teammate holding your rope pulls it taut, you are freed from a cactus, a spider web or a flytrap, like the game's helping hand (right mouse button) does.");
        RecoverWhenHeld = file.Bind(HangingSection, "RecoverWhenHeld", true, "Knocked out of control (ragdoll) and hanging on a taut rope that a teammate holds: you come to right away with full control, so you can grab the wall and your camera steadies. Otherwise you stay limp until the game lets you up.");
        BelaySlideCap = file.Bind(HangingSection, "BelaySlideCap", 2f, "Belay: while a partner holds your rope, out-of-stamina wall slide time is capped to this (seconds, 0 = no slide build-up).");

        AllowHooks = file.Bind(HookSection, "AllowHooks", true, "Allow wall hooks (T) in the lobby. Host value is used for everyone: when the host turns it off, nobody can set a hook and hooks already set are taken back.");
        AllowHooksKey = file.Bind(HookSection, "AllowHooksKey", string.Empty, "Host only: press to switch AllowHooks during the game. Empty = no key. Example: <Keyboard>/f10.");
        // HookLength is a separate setting from MaxLength; its description marks it as the
        // player's own value, not the host's.
        HookLength = file.Bind(HookSection, "HookLength", 14f, "Wall hook rope (T): longest rope from your hook to you (meters). Your own value, not synced with the host. Climbing farther than this, the hook rope holds you back.");
        AnchorStiffness = file.Bind(HookSection, "AnchorStiffness", 300f, "Wall hook rope (T): pull per meter of overstretch. Much stiffer than a rope between players, so a fall on the hook barely stretches it.");
        AnchorDamping = file.Bind(HookSection, "AnchorDamping", 20f, "Wall hook rope: damping of the speed moving away from the hook, stops bouncing after a fall.");
        HookRetractSpeed = file.Bind(HookSection, "HookRetractSpeed", 2f, "After the hook catches your fall, it reels you back up toward itself this fast until you stand or grab a wall (meters per second, 0 = off).");
        AnchorMaxPull = file.Bind(HookSection, "AnchorMaxPull", 250f, "Wall hook rope: max pull, high enough to stop a hard fall.");

        EnableKnockdown = file.Bind(KnockdownSection, "EnableKnockdown", true, "A very hard yank of the rope knocks you down (ragdoll) unless you hold that rope.");
        KnockdownSpeed = file.Bind(KnockdownSection, "KnockdownSpeed", 7f, "How fast the partner side must tighten the rope to knock you down (meters per second, about 0.7 s of free fall).");
        KnockdownSeconds = file.Bind(KnockdownSection, "KnockdownSeconds", 2f, "How long you stay knocked down (seconds).");

        Thickness = file.Bind(VisualSection, "Thickness", 0.045f, "Visual rope radius.");
        UseVanillaRopeMaterial = file.Bind(VisualSection, "UseVanillaRopeMaterial", true, "Use the game rope material. Turn off if the rope renders wrong.");
        // With AcceptableValueRange, BepInEx clamps values set through the entry into 0..1, so for
        // example 1.4 becomes 1. SoundVolume below uses the same range.
        RopeColor = file.Bind(VisualSection, "RopeColor", 0.85f, new ConfigDescription("How much the rope takes the hue of its color from the ESC player list (0 = plain brown rope, 1 = full color). Applies to ropes tied after the change.", new AcceptableValueRange<float>(0f, 1f)));
        SoundVolume = file.Bind(VisualSection, "SoundVolume", 0.6f, new ConfigDescription("Carabiner sound volume.", new AcceptableValueRange<float>(0f, 1f)));
        BeltCarabiners = file.Bind(VisualSection, "BeltCarabiners", true, "Show a carabiner on the belt for every rope a player is tied with, in the rope color; the rope leaves from it.");
        ShowOwnCarabiners = file.Bind(VisualSection, "ShowOwnCarabiners", false, "Show the belt carabiners on yourself too (normally only others see them). Your loose ropes then leave from them instead of from inside your hips.");
        StableCamera = file.Bind(VisualSection, "StableCamera", false, "Motion sickness guard: while you are tied to a rope, the camera keeps looking where you aim instead of spinning with your head when you fall and dangle.");

        // SegmentMode picks which of the three limits below applies. Fixed uses FixedSegments per
        // rope. Auto shares SegmentBudget across ropes and caps each rope at AutoMaxSegments.
        _segmentMode = file.Bind(PerformanceSection, "SegmentMode", SegmentMode.Auto, "Auto: bone budget is shared between all ropes, fewer ropes look smoother. Fixed: every rope gets at most FixedSegments bones.");
        // Range 4..SegmentLimit; a value of 100 set through the entry is clamped to 64.
        _fixedSegments = file.Bind(PerformanceSection, "FixedSegments", 24, new ConfigDescription("Max bones per rope in Fixed mode.", new AcceptableValueRange<int>(4, SegmentLimit)));
        // The range is 4..BudgetLimit. The default budget of 240 with AutoMaxSegments at 40 is six
        // ropes' worth of full bone counts.
        _segmentBudget = file.Bind(PerformanceSection, "SegmentBudget", 240, new ConfigDescription("Total bones for all ropes in Auto mode.", new AcceptableValueRange<int>(4, BudgetLimit)));
        _autoMaxSegments = file.Bind(PerformanceSection, "AutoMaxSegments", 40, new ConfigDescription("Max bones per rope in Auto mode, even with few ropes.", new AcceptableValueRange<int>(4, SegmentLimit)));
        // No AcceptableValueRange is attached here, so the entry itself does not clamp this value.
        _segmentLength = file.Bind(PerformanceSection, "SegmentLength", 0.3f, "Preferred bone spacing (meters). Short ropes never get more bones than they need.");

        // In a build without debug tools these three entries are never bound, so ShowDebugOverlay,
        // TestDummyKey and TestDummyCount stay null and callers must check before use.
        if (BuildFlavor.HasDebugTools)
        {
            ShowDebugOverlay = file.Bind(DebugSection, "ShowDebugOverlay", false, "Show rope numbers on screen.");
            TestDummyKey = file.Bind(DebugSection, "TestDummyKey", "<Keyboard>/f9", "Press to place TestDummyCount local test capsules in a ring where you look, then tie to them with the link key and pull them; press again to remove them all.");
            // The count is clamped to 1..MaxTestDummies.
            TestDummyCount = file.Bind(DebugSection, "TestDummyCount", 8, new ConfigDescription("How many test capsules TestDummyKey places at once.", new AcceptableValueRange<int>(1, MaxTestDummies)));
        }

        // Bound in both builds so a user can set the key in a release build; Bind keeps a value
        // already saved in the file and uses the default only when the entry is absent.
        ConfigEditorKey = file.Bind(DebugSection, "ConfigEditorKey", BuildFlavor.HasDebugTools ? DebugWindowKey : string.Empty, "Key that opens the in-game settings window to edit and apply these settings while playing. Empty = no key; set it yourself, e.g. <Keyboard>/f7.");

        // Runs after every Bind, because binding is what moves a saved entry out of the orphaned
        // set; only entries no setting claimed remain to be dropped.
        DropRemovedSettings(file);
    }

    public ConfigEntry<string> LinkKey { get; }

    public ConfigEntry<string> PullKey { get; }

    public ConfigEntry<string> UnwindKey { get; }

    public ConfigEntry<string> AnchorKey { get; }

    public ConfigEntry<float> LinkAimAngle { get; }

    public ConfigEntry<float> RopeAimReach { get; }

    public ConfigEntry<float> RopeAimTolerance { get; }

    public ConfigEntry<float> HangAirTimeCap { get; }

    public ConfigEntry<float> SupportLoadThreshold { get; }

    public ConfigEntry<float> LedgePush { get; }

    public ConfigEntry<float> ClimbHaulForce { get; }

    public ConfigEntry<float> MantleStep { get; }

    public ConfigEntry<float> MantlePush { get; }

    public ConfigEntry<bool> AutoHandUp { get; }

    public ConfigEntry<bool> FreeWhenPulled { get; }

    public ConfigEntry<bool> RecoverWhenHeld { get; }

    public ConfigEntry<float> HaulStiffness { get; }

    public ConfigEntry<bool> AllowHooks { get; }

    public ConfigEntry<bool> LockLinks { get; }

    public ConfigEntry<string> AllowHooksKey { get; }

    public ConfigEntry<string> LockLinksKey { get; }

    public ConfigEntry<float> HookLength { get; }

    public ConfigEntry<float> AnchorStiffness { get; }

    public ConfigEntry<float> AnchorDamping { get; }

    public ConfigEntry<float> AnchorMaxPull { get; }

    public ConfigEntry<float> HookRetractSpeed { get; }

    public ConfigEntry<float> BelaySlideCap { get; }

    public ConfigEntry<bool> EnableKnockdown { get; }

    public ConfigEntry<float> KnockdownSpeed { get; }

    public ConfigEntry<float> KnockdownSeconds { get; }

    public ConfigEntry<float> Thickness { get; }

    public ConfigEntry<bool> UseVanillaRopeMaterial { get; }

    public ConfigEntry<float> RopeColor { get; }

    public ConfigEntry<float> SoundVolume { get; }

    public ConfigEntry<bool> BeltCarabiners { get; }

    public ConfigEntry<bool> StableCamera { get; }

    /// <summary>
    /// The same ConfigFile passed to the constructor, unchanged.
    /// </summary>
    public ConfigFile File { get; }

    // Bound only in the debug build; see BuildFlavor.HasDebugTools.
    public ConfigEntry<bool> ShowDebugOverlay { get; }

    // Always bound (to an empty string in the release build).
    public ConfigEntry<string> ConfigEditorKey { get; }

    // See BuildFlavor.HasDebugTools.
    public ConfigEntry<string> TestDummyKey { get; }

    /// <summary>
    /// Null in a build without debug tools, like TestDummyKey.
    /// </summary>
    public ConfigEntry<int> TestDummyCount { get; }

    /// <summary>
    /// Public entry read directly, like the other visual toggles.
    /// </summary>
    public ConfigEntry<bool> ShowOwnCarabiners { get; }

    /// <summary>
    /// Gives out the MaxLength entry itself, where MaxLength below gives only its current value.
    /// </summary>
    public ConfigEntry<float> MaxLengthEntry => _maxLength;

    /// <summary>
    /// Each value property reads the entry's Value on every call, so nothing is cached between
    /// reads.
    /// </summary>
    public float MinLength => _minLength.Value;

    public float MaxLength => _maxLength.Value;

    public float ReelSpeed => _reelSpeed.Value;

    public float ArmStrength => _armStrength.Value;

    public float ReelStaminaPerMeter => _reelStaminaPerMeter.Value;

    public float Stiffness => _stiffness.Value;

    public float Damping => _damping.Value;

    public float MaxPull => _maxPull.Value;

    public float SnapDistance => _snapDistance.Value;

    public float BraceResistance => _braceResistance.Value;

    public float GroupBonus => _groupBonus.Value;

    public float ChainSupport => _chainSupport.Value;

    public float MaxStability => _maxStability.Value;

    public float TieHoldSeconds => _tieHoldSeconds.Value;

    public float UntieHoldSeconds => _untieHoldSeconds.Value;

    /// <summary>
    /// Returns the enum value held in _segmentMode; the property shares its name with its type.
    /// </summary>
    public SegmentMode SegmentMode => _segmentMode.Value;

    public int FixedSegments => _fixedSegments.Value;

    public int SegmentBudget => _segmentBudget.Value;

    public int AutoMaxSegments => _autoMaxSegments.Value;

    /// <summary>
    /// Read by the segment code through ISegmentSettings, with no clamping by this class.
    /// </summary>
    public float SegmentLength => _segmentLength.Value;

    // Drops orphaned entries of settings that are no longer bound and saves the file.
    private void DropRemovedSettings(ConfigFile file)
    {
        // ConfigFile keeps entries read from disk that no Bind call has claimed in a non-public
        // property, reached here through AccessTools; the cast assumes it is a Dictionary keyed by
        // ConfigDefinition.
        Dictionary<ConfigDefinition, string> orphaned = (Dictionary<ConfigDefinition, string>)AccessTools.Property(typeof(ConfigFile), OrphanedEntriesProperty).GetValue(file);
        // With nothing orphaned the method returns without saving, so the file is not rewritten on
        // every start.
        if (orphaned.Count == 0)
        {
            return;
        }

        // Clearing the dictionary before Save is what leaves these entries out of the written
        // file.
        orphaned.Clear();
        // Writes only the bound entries, so settings that are no longer bound disappear from the
        // config file.
        file.Save();
    }
}
