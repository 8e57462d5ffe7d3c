/*
 * Entry point that BepInEx loads. Awake stores the logger and the plugin folder in static fields,
 * calls SelfStabAbility.Register, and applies every Harmony patch class in this assembly one class
 * at a time. It then subscribes to scene loads, so AbilityRegistry.EnsureRegistered runs once at
 * startup and again after each scene load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MiraVia.Abilities.SelfStab;
using MiraVia.Core;
using MiraVia.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiraVia
{
    /// <summary>
    /// Kendine saplama yetenegini kaydeder, yamalari uygular ve her sahne yuklenisinde yetenek kaydini tazeler.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.mitarel.freezerayplus", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.mitarel.seppuku";
        public const string Name = "Seppuku";
        public const string Version = "1.0.0";

        /// <summary>
        /// Assigned first in Awake. PatchAll's error path and other classes, such as
        /// AbilityGridScroll, log through it, so nothing that logs should run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string PluginDir;

        private static bool loggedSounds;

        private void Awake()
        {
            Log = Logger;
            // Info.Location is the path of the plugin assembly, so this is the folder that
            // contains it.
            PluginDir = Path.GetDirectoryName(Info.Location);
            SelfStabAbility.Register();
            PatchAll(new Harmony(Guid));
            SceneManager.sceneLoaded += OnSceneLoaded;
            AbilityRegistry.EnsureRegistered();
            Log.LogInfo(Name + " " + Version + " yuklendi.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            AbilityRegistry.EnsureRegistered();
        }

        private static void PatchAll(Harmony harmony)
        {
            // Tum [HarmonyPatch] siniflari bu assembly'de; her birini ayri uygula, hata olursa logla ve devam et.
            foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(
                t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                // CreateClassProcessor reads the class's own HarmonyPatch attributes to find which
                // method to patch.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Patch uygulanamadi: " + type.FullName + "\n" + e); }
            }
        }

    }
}
