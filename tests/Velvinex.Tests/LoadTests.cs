/*
 * Loads the plugin through PluginHost and checks what start-up and disposal do to the config file,
 * to the Harmony patch on GUIManager.UpdateReticle and to the PelrirexBack component.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Velvinex.Plugin;
using Xunit;

namespace Velvinex.Tests;

public class LoadTests
{
    private static Patches PatchesOnUpdateReticle() =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(GUIManager), "UpdateReticle"));

    [Fact]
    public void LoadWritesEverySettingPatchesTheGameAndEnablesTheHost()
    {
        using (var host = new PluginHost())
        {
            host.Run(0.1f);
            string file = File.ReadAllText(host.ConfigPath);
            // Every bound setting must appear in the file on its own "key = " line.
            Assert.All(host.Plugin.Config.Keys, key => Assert.Contains("\n" + key.Key + " = ", file));
            Assert.Contains(PelrirexPlugin.Guid, PatchesOnUpdateReticle().Owners);
            PelrirexBack back = Object.FindObjectOfType<PelrirexBack>();
            Assert.True(back.isActiveAndEnabled);
        }

        // After disposal the patch must be gone: either no patch info is left, or none of it is
        // owned by the plugin's Guid.
        Assert.True(PatchesOnUpdateReticle() == null || !PatchesOnUpdateReticle().Owners.Contains(PelrirexPlugin.Guid));
    }

    [Fact]
    public void StartDropsSettingsNothingBindsAnyLonger()
    {
        // The file given here holds a setting that nothing binds, and start-up must drop it.
        using var host = new PluginHost("[Rope]\n\nRetiredSetting = 3\n");
        Assert.DoesNotContain("RetiredSetting", File.ReadAllText(host.ConfigPath));
    }
}
