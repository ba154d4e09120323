// Stand-in for the game's start-up and stage (not part of any product): the host's boot, runs and monster spawns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        private static bool booted;
        private static readonly List<CharacterBody> monsters = new List<CharacterBody>();

        public static CharacterBody Player => PlayerMaster ? PlayerMaster.GetBody() : null;
        public static CharacterMaster PlayerMaster { get; private set; }
        public static BuffDisplay Hud { get; private set; }
        public static IReadOnlyList<CharacterBody> Monsters => monsters;

        /// <summary>Once per process; later calls do nothing.</summary>
        public static void Boot(Assembly pluginAssembly)
        {
            if (booted) return;
            booted = true;
            var console = new GameObject("Console");
            Object.DontDestroyOnLoad(console);
            console.AddComponent<RoR2.Console>();

            // The game's own content goes into the catalogs before any plugin.
            GameObject body = GameContent.CommandoBody;
            _ = RoR2Content.Buffs.Entangle;
            foreach (Type state in new[] { typeof(EntityStates.Idle), typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.Commando.CommandoSkillState) })
                EntityStateCatalog.Register(state);
            foreach (RoR2.Skills.SkillDef skill in GameContent.commandoSkills) SkillCatalog.Register(skill);
            foreach (RoR2.Skills.SkillFamily family in GameContent.commandoFamilies) SkillCatalog.RegisterFamily(family);
            BodyCatalog.Register(body);
            MasterCatalog.Register(GameContent.CommandoMaster);
            SurvivorCatalog.Register(GameContent.CommandoSurvivor);
            EffectCatalog.Register(GameContent.Hitspark);
            Language.Register("en", "COMMANDO_BODY_NAME", "Commando");
            Language.Register("en", "COMMANDO_BODY_SUBTITLE", "Soldier of Fortune");

            if (pluginAssembly != null) Chainloader.Load(pluginAssembly);
            ContentManager.MakeAvailable();
            Engine.Frame();
        }

        /// <summary>
        /// The previous stage's objects are destroyed (all but those kept with DontDestroyOnLoad); the ground's top is
        /// at y = 0; a few frames run so every Start has run.
        /// </summary>
        public static CharacterBody StartRun(string survivorName, int monsters = 3)
        {
            if (!booted) throw new InvalidOperationException("StandIn.Host.Boot must run before StartRun.");
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef(survivorName);
            if (!survivor || !survivor.bodyPrefab)
                throw new ArgumentException($"No survivor \"{survivorName}\"; known: {string.Join(", ", SurvivorCatalog.allSurvivorDefs.Select(s => s.cachedName))}");
            ClearStage();

            new GameObject("Run").AddComponent<Run>();
            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);

            var masterObject = new GameObject("PlayerMaster");
            masterObject.AddComponent<Inventory>();
            PlayerMaster = masterObject.AddComponent<CharacterMaster>();
            PlayerMaster.teamIndex = TeamIndex.Player;
            PlayerMaster.bodyPrefab = survivor.bodyPrefab;
            PlayerMaster.SpawnBody(Vector3.zero, Quaternion.identity);

            for (int i = 0; i < monsters; i++)
                SpawnMonster(new Vector3(i == 0 ? 0f : i % 2 == 1 ? -3f : 3f, 0f, 8f + 6f * i));

            var hud = new GameObject("HUD", typeof(RectTransform));
            var list = new GameObject("BuffDisplay", typeof(RectTransform));
            RectTransform listRect = list.GetComponent<RectTransform>();
            listRect.SetParent(hud.transform, false);
            listRect.sizeDelta = new Vector2(360f, BuffDisplay.iconSize);
            Hud = list.AddComponent<BuffDisplay>();
            Hud.SetSource(Player);
            hud.AddComponent<HudTarget>().display = Hud;

            for (int i = 0; i < 3; i++) Engine.Frame();
            return Player;
        }

        public static CharacterBody SpawnMonster(Vector3 position, bool boss = false)
        {
            if (!booted) throw new InvalidOperationException("StandIn.Host.Boot must run before SpawnMonster.");
            GameObject prefab = GameContent.CommandoMaster;
            GameObject masterObject = Object.Instantiate(prefab);
            masterObject.name = prefab.name + "(Clone)";
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.isBoss = boss;
            CharacterBody body = master.SpawnBody(position, Quaternion.Euler(0f, 180f, 0f));
            monsters.Add(body);
            return body;
        }

        private static void ClearStage()
        {
            foreach (GameObject go in Engine.LiveObjects().ToList())
                if (go && !go.transform.parent && !go.keepOnLoad) Object.DestroyImmediate(go);
            monsters.Clear();
            PlayerMaster = null; Hud = null;
        }

        /// <summary>The buff list follows the player's current body (e.g. after a respawn).</summary>
        [DefaultExecutionOrder(-100)]
        private sealed class HudTarget : MonoBehaviour
        {
            public BuffDisplay display;
            private CharacterBody shown;

            private void Update()
            {
                CharacterBody body = Player;
                if (!display || !body || body == shown) return;
                shown = body;
                display.SetSource(body);
            }
        }
    }
}
