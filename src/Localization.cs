/*
 * Loads one embedded JSON token file per language and registers its item, HUD and survivor strings
 * with R2API's LanguageAPI.
 */
using System;
using System.IO;
using R2API;
using UnityEngine;

namespace SennaRelicCannon
{
    internal static class Localization
    {
        /// <summary>
        /// Each id is both part of the resource name and a language code; ids with capitals are
        /// registered a second time in lower case.
        /// </summary>
        internal static readonly string[] Languages = {
            "en", "uk", "de", "es-419", "es-ES", "FR", "IT", "ja", "ko", "pt-BR", "RU", "tr", "zh-CN" };
        [Serializable] private sealed class Tokens
        {
            public string name = "", pickup = "", description = "", lore = "", hudDamage = "", hudCrit = "",
                hudRange = "", hudLifesteal = ""; public Entry[] survivor = Array.Empty<Entry>();
        }
        [Serializable] private sealed class Entry { public string token = "", text = ""; }
        internal static void Register()
        {
            foreach (string id in Languages)
            {
                Register(id, id);
                // Example: "FR" reads SennaRelicCannon.FR.json and registers under "FR" and "fr",
                // while "en" and "ko" register only once.
                if (id.ToLowerInvariant() != id) Register(id, id.ToLowerInvariant());
            }
            // These aliases reuse existing files: the English text also serves "generic", and the
            // Ukrainian text serves "ua" and "uk-UA".
            Register("en", "generic"); Register("uk", "ua"); Register("uk", "uk-UA");
        }
        private static void Register(string resource, string language)
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("SennaRelicCannon." + resource + ".json"))
            using (var reader = new StreamReader(stream ?? throw new FileNotFoundException(resource)))
            {
                Tokens data = JsonUtility.FromJson<Tokens>(reader.ReadToEnd());
                LanguageAPI.Add("SENNA_CANNON_NAME", data.name, language);
                LanguageAPI.Add("SENNA_CANNON_PICKUP", data.pickup, language);
                LanguageAPI.Add("SENNA_CANNON_DESC", data.description, language);
                LanguageAPI.Add("SENNA_CANNON_LORE", data.lore, language);
                LanguageAPI.Add("SENNA_HUD_DAMAGE", data.hudDamage, language); LanguageAPI.Add("SENNA_HUD_CRIT", data.hudCrit, language);
                LanguageAPI.Add("SENNA_HUD_RANGE", data.hudRange, language); LanguageAPI.Add("SENNA_HUD_LIFESTEAL", data.hudLifesteal, language);
                // Survivor entries carry their own token names, so a file can add any number of
                // extra strings.
                foreach (Entry entry in data.survivor) LanguageAPI.Add(entry.token, entry.text, language);
            }
        }
    }
}
