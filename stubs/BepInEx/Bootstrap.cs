// Stand-in for BepInEx.Bootstrap: the Chainloader that loads an assembly's plugins onto kept GameObjects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// For each concrete BaseUnityPlugin subclass with [BepInPlugin] in the assembly: a GameObject named by the
        /// GUID, kept across scenes, with the plugin added as a component (so its Awake runs). Returns the plugins.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                var holder = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return plugins;
        }
    }
}
