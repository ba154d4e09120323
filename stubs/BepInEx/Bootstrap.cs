// Stand-in for BepInEx.Bootstrap: the Chainloader that loads an assembly's plugins onto kept GameObjects.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Each [BepInPlugin] type goes onto a kept GameObject named by its GUID (so its Awake runs).</summary>
        public static void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                var holder = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.AddComponent(type);
            }
        }
    }
}
