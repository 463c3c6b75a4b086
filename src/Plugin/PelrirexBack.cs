/*
 * Builds one object graph in Initialize and runs it from Unity's callbacks. The LinkRegistry,
 * ActorStates, RopeHandPolicy, rope presenters and the Photon transport are created once there and
 * shared by the input, physics, sync and drawing parts. OnEnable may only run after Initialize,
 * and OnDisable and OnDestroy undo what OnEnable and Initialize set up. Link changes leave the
 * registry through OnLinkAdded and OnLinkRemoved and reach colors, presenters, sounds and the
 * event log. Update and FixedUpdate both take the local actor from the registry and its footing
 * from ActorStates.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Debugging;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Network;
using Velvinex.Plugin.Patches;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin
{
    /// <summary>
    /// Drives the add-on once PelrirexPlugin has called Initialize: input and ties in Update, rope
    /// forces in FixedUpdate, drawing in LateUpdate.
    /// </summary>
    public sealed class PelrirexBack : MonoBehaviour
    {
        /// <summary>
        /// Caps the step that LateUpdate hands to belts and ropes: at 10 fps a deltaTime of 0.1 s
        /// is cut to about 0.033 s, so one slow frame cannot advance them by a large step.
        /// </summary>
        private const float MaxVisualDeltaTime = 1f / 30f;
        // References are wired once by PelrirexPlugin, which adds this
        // component to its host before enabling it, so Awake() must stay
        // free of initialisation work.
        private PelrirexConfig _config;
        private LinkRegistry _registry;
        private DeathUntieRule _deathRule;
        private RopeHandPolicy _policy;
        private CharacterDirectory _characters;
        private ActorStates _actors;
        private KeyBinding _linkKey;
        private KeyBinding _anchorKey;
        private KeyBinding _pullKey;
        private KeyBinding _unwindKey;
        private HostSwitchInput _hookSwitch;
        private HostSwitchInput _lockSwitch;
        private TestDummies _dummies;
        private LinkHoldInput _linkHold;
        private AnchorInput _anchorInput;
        private AnchorSync _anchorSync;
        private AnchorRopes _anchorRopes;
        private RopeHands _hands;
        private ReelDriver _reelDriver;
        private AutoHandUp _handUp;
        private RopeHoldPoses _poses;
        private LinkColors _colors;
        private SpoolProps _spools;
        private RopeForces _forces;
        private RopeRescue _rescue;
        private HangRecovery _hangRecovery;
        private RopeKnockdown _knockdown;
        private PelrirexHookFeed _hookFeed;
        private RopePresenterPool _ropes;
        private BeltCarabiners _belts;
        private RoomLinkSync _sync;
        private ModVersionCheck _versionCheck;
        private RopePathSync _pathSync;
        private RopeColliderFilter _colliderFilter;
        private LinkSoundFeedback _sounds;
        private HostFlag _linkLock;
        private HostFlag _hookRule;
        /// <summary>
        /// Reused output list that UntieDead passes to DeathUntieRule.Collect each frame, so no new
        /// list is allocated per frame.
        /// </summary>
        private readonly List<RopeLink> _deadLinks = new List<RopeLink>();
        private UntieWitness _untieWitness;
        private RopeEventLog _eventLog;
        private IDebugTools _debug;
        private ConfigWindowInput _configWindow;

        /// <summary>
        /// Subscribes with no null checks, so Initialize must already have set every field.
        /// PelrirexPlugin keeps the host inactive until then.
        /// </summary>
        private void OnEnable()
        {
            _registry.LinkAdded += OnLinkAdded;
            _registry.LinkRemoved += OnLinkRemoved;
            _ropes.RopeInteracted += OnRopeInteracted;
            _linkHold.Untied += OnLocalUntied;
            _linkLock.Changed += OnLinkLockChanged;
            _hookRule.Changed += OnHookRuleChanged;
            _sync.Enable();
            _anchorSync.Enable();
            _versionCheck.Enable();
            _pathSync.Enable();
        }

        /// <summary>
        /// Unsubscribes the same handlers OnEnable added, turns off the four sync parts and clears
        /// the hook feed.
        /// </summary>
        private void OnDisable()
        {
            if (_registry != null)
            {
                _registry.LinkAdded -= OnLinkAdded;
                _registry.LinkRemoved -= OnLinkRemoved;
            }

            if (_ropes != null) _ropes.RopeInteracted -= OnRopeInteracted;
            if (_linkHold != null) _linkHold.Untied -= OnLocalUntied;
            if (_linkLock != null) _linkLock.Changed -= OnLinkLockChanged;
            if (_hookRule != null) _hookRule.Changed -= OnHookRuleChanged;
            _sync?.Disable();
            _anchorSync?.Disable();
            _versionCheck?.Disable();
            _pathSync?.Disable();
            _hookFeed.Clear();
        }

        /// <summary>
        /// Disposes the key bindings, host switches, debug tools and config window input built in
        /// Initialize. The null-conditional calls let this run even when Initialize never did.
        /// </summary>
        private void OnDestroy()
        {
            _linkKey?.Dispose();
            _anchorKey?.Dispose();
            _pullKey?.Dispose();
            _unwindKey?.Dispose();
            _hookSwitch?.Dispose();
            _lockSwitch?.Dispose();
            _debug?.Dispose();
            _configWindow?.Dispose();
        }

        private void Update()
        {
            // These two calls come before the room check, so the config window and room sync keep
            // ticking with no room, no character or no camera.
            _configWindow.Tick();
            _sync.Tick(Time.deltaTime, Time.time);
            Character character = Character.localCharacter;
            // When any of the three is missing, every transient input, pose, prop and log buffer
            // is reset and the frame ends. Everything below assumes a room, a local character and
            // a camera.
            if (!PhotonNetwork.InRoom || character == null || MainCamera.instance == null)
            {
                _linkHold.Cancel();
                _poses.Clear();
                _anchorInput.Cancel();
                _handUp.Stop();
                _knockdown.Clear();
                _colliderFilter.Clear();
                _spools.Clear();
                _hookFeed.Clear();
                _belts.Clear();
                _eventLog.Clear();
                _debug.Hide();
                return;
            }

            // Refreshed first, so every lookup by actor later in this frame sees current
            // characters.
            _characters.Refresh();
            int actor = _registry.LocalActor;
            Footing footing = _actors.FootingOf(actor);
            Transform cameraTransform = MainCamera.instance.transform;
            bool pull = false;
            bool unwind = false;
            // Captured before the input ticks and used only to steer them. The reel decision below
            // calls IsHolding again, so it sees the result of input and Enforce.
            bool holding = _hands.IsHolding(actor);
            // A key reaches a setting in one press: while the editor has the
            // keyboard, a held chord must not also throw anchors or ties.
            if (_configWindow.IsOpen)
            {
                _anchorInput.Cancel();
                _linkHold.Cancel();
            }
            else
            {
                // The last argument is true only while a rope is held and the unwind key equals
                // the anchor key. This tells AnchorInput that the shared key is in use for
                // unwinding.
                _anchorInput.Tick(character, actor, footing, cameraTransform,
                    holding && _config.UnwindKey.Value == _config.AnchorKey.Value);
                _debug.TickInput(actor, cameraTransform);
                _hookSwitch.Tick();
                _lockSwitch.Tick();
                _linkHold.Tick(character, actor, footing, cameraTransform,
                    holding, Time.deltaTime);
                // Pull counts only while LinkHoldInput reports no action, so one key press does
                // not both drive a tie hold and reel.
                pull = _pullKey.IsPressed && !_linkHold.HasAction;
                unwind = _unwindKey.IsPressed;
            }

            // Enforce runs before anchor ropes and the reel, so both act on the corrected hold
            // state.
            _hands.Enforce(character, actor, footing, Time.deltaTime);
            _anchorRopes.Tick(character, actor, footing, Time.deltaTime);
            if (_hands.IsHolding(actor))
            {
                _reelDriver.Tick(character, actor, footing, pull, unwind, Time.deltaTime);
            }
            else
            {
                // When no rope is held, the reel is stopped rather than ticked with pull and
                // unwind.
                _reelDriver.Stop();
            }

            // Must follow the reel tick, because it reads IsReelingIn as set by this frame's
            // ReelDriver.Tick.
            _handUp.Tick(character, actor, _reelDriver.IsReelingIn, Time.deltaTime);
            _pathSync.Tick(actor, Time.deltaTime);
            _knockdown.Tick(character, actor, Time.deltaTime);
            _poses.Refresh(Time.deltaTime);
            UntieDead(actor);
            // IsHanging comes from the most recent FixedUpdate, not from this frame.
            _hookFeed.Publish(actor, footing, cameraTransform, _hangRecovery.IsHanging);
            _eventLog.Flush();
            _debug.ShowOverlay(character, actor);
        }

        /// <summary>
        /// Skipped while the local character is dead. Forces are applied first, so rescue and hang
        /// recovery read IsPulledByTeammate and IsOnTautRope from this step. Dummies receive forces
        /// after the local character.
        /// </summary>
        private void FixedUpdate()
        {
            Character character = Character.localCharacter;
            if (!PhotonNetwork.InRoom || character == null || character.data.dead) return;
            _forces.Apply(character, _registry.LocalActor);
            _rescue.Tick(character, _forces.IsPulledByTeammate);
            _hangRecovery.Tick(character, _actors.FootingOf(_registry.LocalActor),
                _forces.IsOnTautRope, _forces.IsPulledByTeammate);
            _forces.ApplyToDummies(_dummies);
        }

        private void LateUpdate()
        {
            // Only the room is checked, so spools, belts and ropes still draw without a local
            // character.
            if (!PhotonNetwork.InRoom) return;
            _spools.Render();
            _belts.Tick(Mathf.Min(Time.deltaTime, MaxVisualDeltaTime));
            _ropes.Render(Mathf.Min(Time.deltaTime, MaxVisualDeltaTime));
        }

        /// <summary>
        /// Builds every helper in dependency order. The registry comes before colors, and the spool
        /// before anchor visuals, board, props and presenters. The transport is shared by the
        /// registry, RoomLinkSync and UntieWitness. Must run once, while the host is inactive.
        /// </summary>
        public void Initialize(PelrirexConfig config, PelrirexAssets assets, ManualLogSource log)
        {
            _config = config;
            LobbyRopeSettings ruleset = new LobbyRopeSettings(config);
            _policy = new RopeHandPolicy();
            PhotonLinkTransport transport = new PhotonLinkTransport();
            _registry = new LinkRegistry(transport);
            _colors = new LinkColors(_registry);
            // The static PelrirexHooks slots are filled here, before the host is enabled.
            PelrirexHooks.Badges = new PlayerListBadges(
                _colors, assets.ReticleSprite, log);
            PelrirexHooks.HangingCamera = new HangingCamera();
            PelrirexHooks.Hud = new CarabinerHud(assets.ReticleSprite,
                new HookIndicatorView(assets.HookIndicatorSprite,
                    assets.HookRetractSprite), log);
            _characters = new CharacterDirectory();
            _dummies = new TestDummies();
            VanillaRopeSpool spool = new VanillaRopeSpool();
            PelrirexHooks.Spool = spool;
            AnchorVisuals anchorVisuals = new AnchorVisuals(spool);
            AnchorBoard board = new AnchorBoard(_registry, anchorVisuals);
            _poses = new RopeHoldPoses(_registry, _characters);
            PelrirexHooks.HoldPoses = _poses.Poses;
            _spools = new SpoolProps(transform, spool, _poses, _registry,
                _colors, config);
            _actors = new ActorStates(_characters, board, _spools, _dummies);
            _deathRule = new DeathUntieRule(_actors);
            StabilityResolver stability = new StabilityResolver(ruleset, _policy, _actors);
            TensionSolver tension = new TensionSolver(ruleset);
            // The anchor rope keeps its own stiffness and damping.
            RopeSettingsOverride anchorRuleset = new RopeSettingsOverride(
                ruleset, config.AnchorStiffness, config.AnchorDamping, config.AnchorMaxPull);
            TensionSolver anchorTension = new TensionSolver(anchorRuleset);
            TensionSolver haulTension = new TensionSolver(new RopeSettingsOverride(
                ruleset, config.HaulStiffness, null, null));
            RopeReel reel = new RopeReel(ruleset, _policy);
            _colliderFilter = new RopeColliderFilter();
            // Obstacle checks use the terrain-map layer mask and the collider filter. The
            // presenters and forces share this one instance.
            PhysicsRopeObstacles obstacles = new PhysicsRopeObstacles(
                (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap),
                transform, _colliderFilter);
            HookLengths hookLengths = new HookLengths();
            // One length source combining reel and hook lengths, shared by the presenters, forces
            // and debug report so they work from the same lengths.
            LinkLengths reelLengths = new LinkLengths(reel, hookLengths);
            _belts = new BeltCarabiners(transform, assets.Carabiner,
                new CarabinerMaterials(assets.KnurlTexture), _registry, _characters,
                _colors, config.BeltCarabiners, config.ShowOwnCarabiners);
            _ropes = new RopePresenterPool(
                transform, config, reelLengths, new RopeSegmentation(config),
                _actors, _registry, _policy, obstacles, spool, _belts);
            _linkKey = new KeyBinding(config.LinkKey);
            _anchorKey = new KeyBinding(config.AnchorKey);
            _pullKey = new KeyBinding(config.PullKey);
            _unwindKey = new KeyBinding(config.UnwindKey);
            _hookSwitch = new HostSwitchInput(
                new KeyBinding(config.AllowHooksKey), config.AllowHooks);
            _lockSwitch = new HostSwitchInput(
                new KeyBinding(config.LockLinksKey), config.LockLinks);
            // The lock and hook flags are built with their room keys and config entries. Both go
            // to RoomLinkSync, and the hook flag also goes to AnchorSync and AnchorInput.
            _linkLock = new HostFlag("rkb.cfg.lockLinks", config.LockLinks, false);
            _linkHold = new LinkHoldInput(_registry,
                new LinkTargetPicker(config, _dummies), _linkKey, ruleset, _linkLock);
            _hookRule = new HostFlag("rkb.cfg.allowHooks", config.AllowHooks, true);
            _anchorSync = new AnchorSync(board, _hookRule);
            _anchorInput = new AnchorInput(
                board, _anchorSync, anchorVisuals, spool, _anchorKey, ruleset, _hookRule);
            _anchorRopes = new AnchorRopes(
                _registry, board, _ropes, ruleset, config.HookRetractSpeed,
                config.HookLength, hookLengths);
            _hands = new RopeHands(_registry, _policy, _actors);
            TeamPull teamPull = new TeamPull(_policy, _actors);
            _reelDriver = new ReelDriver(_registry, reel, tension, _ropes, teamPull);
            _handUp = new AutoHandUp(
                _registry, _characters, _actors, _policy, config.AutoHandUp);
            LedgeAssist ledgeAssist = new LedgeAssist();
            MantleAssist mantleAssist = new MantleAssist();
            _forces = new RopeForces(_registry, stability,
                tension, anchorTension, haulTension, reelLengths, _actors, _ropes,
                config, obstacles, ledgeAssist, mantleAssist);
            _rescue = new RopeRescue(config.FreeWhenPulled);
            _hangRecovery = new HangRecovery(config.RecoverWhenHeld);
            _knockdown = new RopeKnockdown(_registry, reel, _ropes, config);
            _sync = new RoomLinkSync(
                transport, _registry,
                new UntiedKeySweeper(), new DepartedUntieRule(), ruleset,
                new[] { _hookRule, _linkLock }, config);
            _versionCheck = new ModVersionCheck(PelrirexPlugin.Version, log);
            _pathSync = new RopePathSync(_registry, _ropes);
            _sounds = new LinkSoundFeedback(
                new CarabinerSounds(assets, config), _actors);
            _untieWitness = new UntieWitness(transport, _actors, _characters, ruleset);
            _eventLog = new RopeEventLog(log);
            HudFeed hud = new HudFeed(_registry, _linkHold, board, _anchorRopes,
                config.LinkKey, config.PullKey, config.UnwindKey);
            HeldRopeFeed ropeFeed = new HeldRopeFeed(
                _registry, reel, _policy, _ropes, _linkHold, _colors,
                config.RopeColor);
            _hookFeed = new PelrirexHookFeed(
                hud, ropeFeed,
                new AssistFeed(_registry, _handUp, config.StableCamera));
            PelrirexHooks.GaugeTint = new RopeGaugeTint();
            // The editor is added as a component on this same host object and bound to the config
            // file.
            ConfigEditorWindow configEditor = gameObject.AddComponent<ConfigEditorWindow>();
            configEditor.Initialize(config.File);
            _configWindow = new ConfigWindowInput(configEditor,
                new KeyBinding(config.ConfigEditorKey));
            // Debug tools exist only when BuildFlavor.HasDebugTools is set. Otherwise a
            // NoDebugTools instance is used, so the calls on _debug in Update need no null checks.
            _debug = BuildFlavor.HasDebugTools
                ? CreateDebugTools(config, log, new RopeDebugReport(
                    _registry, _actors, stability, tension, reel, reelLengths,
                    teamPull, ledgeAssist, mantleAssist, _ropes, ruleset,
                    anchorRuleset))
                : new NoDebugTools();
        }

        /// <summary>
        /// Passes whether this client is master to DeathUntieRule. Links whose first actor is an
        /// anchor are skipped, so this rule never unties anchor ropes.
        /// </summary>
        private void UntieDead(int actor)
        {
            _deathRule.Collect(_registry.Links, actor,
                PhotonNetwork.IsMasterClient, _deadLinks);
            foreach (RopeLink link in _deadLinks)
            {
                if (AnchorActors.IsAnchor(link.FirstActor)) continue;
                _registry.Untie(link);
            }
        }

        private IDebugTools CreateDebugTools(PelrirexConfig config, ManualLogSource log,
            RopeDebugReport report)
        {
            KeyBinding dummyKey = new KeyBinding(config.TestDummyKey);
            TestDummyInput dummyInput = new TestDummyInput(
                _registry, _dummies, dummyKey, config.TestDummyCount, log);
            return new DebugTools(
                config, report, gameObject.AddComponent<RopeDebugOverlay>(),
                dummyKey, dummyInput);
        }

        private void OnLocalUntied(int partner)
        {
            _eventLog.Untied(_registry.LocalActor, partner);
        }

        private void OnLinkLockChanged(bool locked)
        {
            _eventLog.TiesChanged(locked);
        }

        private void OnHookRuleChanged(bool allowed)
        {
            _eventLog.HooksChanged(allowed);
        }

        /// <summary>
        /// Interacting with a rope toggles the local character's hold on that link.
        /// </summary>
        private void OnRopeInteracted(RopeLink link)
        {
            _hands.Toggle(Character.localCharacter, link);
        }

        /// <summary>
        /// The color is assigned before the presenter is added, so the tint can be applied straight
        /// away. The tie sound is skipped while either sync is applying a snapshot, so links that
        /// arrive that way make no sound.
        /// </summary>
        private void OnLinkAdded(RopeLink link)
        {
            _colors.Assign(link);
            _ropes.Add(link);
            if (_colors.TryGetColor(link, out Color color))
            {
                _ropes.Tint(link, color);
            }

            if (!_sync.IsReadingSnapshot && !_anchorSync.IsReadingSnapshot) _sounds.Tied(link);
        }

        /// <summary>
        /// The untie is logged only when the witness names who untied. Per-link state in path sync,
        /// knockdown, colors and sounds is dropped before the presenter is removed.
        /// </summary>
        private void OnLinkRemoved(RopeLink link)
        {
            if (_untieWitness.TryGetUntier(link, out int untier))
            {
                _eventLog.Untied(untier, link.Partner(untier));
            }

            _pathSync.Forget(link);
            _knockdown.Forget(link);
            _colors.Release(link);
            _sounds.Untied(link);
            _ropes.Remove(link);
        }
    }
}
