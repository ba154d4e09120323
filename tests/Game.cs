using System;
using System.IO;
using RoR2;
using StandIn;
using UnityEngine;

namespace SennaRelicCannon.Tests
{
    /// <summary>Boots the host once per process, as the game loads the plugin, and starts a fresh run per test.</summary>
    internal static class Game
    {
        internal static readonly string BootLog = Capture(() => Host.Boot(typeof(Plugin).Assembly));

        internal static CharacterBody Run(string survivor = "SennaSurvivor", int monsters = 3)
        {
            _ = BootLog;
            Engine.Exceptions.Clear();
            return Host.StartRun(survivor, monsters);
        }

        /// <summary>Standard output written while the action runs.</summary>
        internal static string Capture(Action action)
        {
            TextWriter old = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); } finally { System.Console.SetOut(old); }
            return writer.ToString();
        }

        /// <summary>Types a line into the game's console, then lets the given seconds of game time pass.</summary>
        internal static string Command(string line, float seconds = 0f) => Capture(() => { RoR2.Console.instance.SubmitCmd(line); Engine.Step(seconds); });

        internal static CharacterBody Monster(float x, float z, bool boss = false)
        {
            CharacterBody body = Host.SpawnMonster(new Vector3(x, 0f, z), boss);
            Engine.Step(0.05f);
            return body;
        }

        internal static void Hit(CharacterBody attacker, CharacterBody victim, float damage = 1f) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, procCoefficient = 1f, position = victim.corePosition });

        internal static void Kill(CharacterBody victim) =>
            victim.healthComponent.TakeDamage(new DamageInfo { damage = 1e7f, procCoefficient = 0f, position = victim.corePosition });

        internal static int Souls(CharacterBody body) => body.GetBuffCount(Plugin.Souls);
    }
}
