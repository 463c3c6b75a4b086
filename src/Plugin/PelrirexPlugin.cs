/*
 * BepInEx entry point. Awake reads config and embedded assets, applies every Harmony patch in this
 * assembly, then builds a hidden, persistent host for PelrirexBack. OnDestroy removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class PelrirexPlugin : BaseUnityPlugin
    {
        public const string Guid = "velvinex";
        public const string Name = "Rope Carabiner";
        public const string Version = "1.2.1";

        private Harmony _harmony;

        private void Awake()
        {
            PelrirexConfig config = new PelrirexConfig(Config);
            PelrirexAssets assets = new PelrirexAssets(typeof(PelrirexPlugin).Assembly);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(PelrirexPlugin).Assembly);

            GameObject host = new GameObject(Name);
            // The host stays inactive while the component is added and initialised, so OnEnable
            // only runs once every field is set.
            host.SetActive(false);
            Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            PelrirexBack back = host.AddComponent<PelrirexBack>();
            back.Initialize(config, assets, Logger);
            host.SetActive(true);

            Logger.LogInfo("PelrirexPlugin " + Version + " loaded");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
