// Stand-in for the game RoR2: the run, the developer console (commands, convars) and the language tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1 }

    /// <summary>Marks a static method taking ConCommandArgs as a console command.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public CharacterBody senderBody;
        public string commandName;

        public int Count => userArgs != null ? userArgs.Count : 0;

        public string GetArgString(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentException($"Argument {index} of {commandName} is missing.");
            return userArgs[index];
        }

        public int GetArgInt(int index)
        {
            string text = GetArgString(index);
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                throw new ArgumentException($"Argument {index} of {commandName} (\"{text}\") is not an integer.");
            return value;
        }
    }

    /// <summary>SubmitCmd runs a [ConCommand] of any loaded assembly that references the game, or sets or prints a convar.</summary>
    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        private static readonly Dictionary<string, ConVar.BaseConVar> convars = new Dictionary<string, ConVar.BaseConVar>(StringComparer.OrdinalIgnoreCase)
        {
            ["volume_master"] = new ConVar.BaseConVar("volume_master", "100"),
            ["volume_sfx"] = new ConVar.BaseConVar("volume_sfx", "100"),
            ["volume_music"] = new ConVar.BaseConVar("volume_music", "100"),
            ["language"] = new ConVar.BaseConVar("language", "en"),
        };
        private static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        public ConVar.BaseConVar FindConVar(string name) => FindConVarStatic(name);

        internal static ConVar.BaseConVar FindConVarStatic(string name) =>
            name != null && convars.TryGetValue(name, out ConVar.BaseConVar convar) ? convar : null;

        public void SubmitCmd(string line)
        {
            List<string> tokens = Tokenize(line);
            if (tokens.Count == 0) return;
            string name = tokens[0];
            tokens.RemoveAt(0);
            ScanAssemblies();
            if (commands.TryGetValue(name, out MethodInfo method))
            {
                var args = new ConCommandArgs { userArgs = tokens, senderBody = StandIn.Host.Player, commandName = name };
                try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null); }
                catch (Exception e) { Report(name, e); }
                return;
            }
            ConVar.BaseConVar convar = FindConVarStatic(name);
            if (convar != null)
            {
                if (tokens.Count > 0) convar.SetString(tokens[0]);
                else Debug.Log($"\"{convar.name}\" = \"{convar.GetString()}\"");
                return;
            }
            Debug.Log($"Command \"{name}\" not found.");
        }

        private static void Report(string command, Exception exception)
        {
            System.Console.Out.WriteLine($"Command \"{command}\" failed: {exception}");
            StandIn.Engine.Exceptions.Add(exception);
        }

        /// <summary>Whitespace-separated words; double quotes group words.</summary>
        private static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(line)) return tokens;
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear(); any = false;
                    continue;
                }
                current.Append(c); any = true;
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>Finds the commands of assemblies loaded since the last call (only those that can use the attribute).</summary>
        private static void ScanAssemblies()
        {
            Assembly game = typeof(ConCommandAttribute).Assembly;
            string gameName = game.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly) || assembly.IsDynamic) continue;
                try
                {
                    if (assembly != game && !assembly.GetReferencedAssemblies().Any(a => a.Name == gameName)) continue;
                }
                catch (Exception) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length != 1 || parameters[0].ParameterType != typeof(ConCommandArgs)) continue;
                        foreach (ConCommandAttribute attribute in method.GetCustomAttributes<ConCommandAttribute>())
                            if (!string.IsNullOrEmpty(attribute.commandName)) commands[attribute.commandName] = method;
                    }
            }
        }
    }

    /// <summary>A language's token table. The current language follows the "language" convar.</summary>
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>(StringComparer.Ordinal);
        public readonly string name;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);

        private Language(string name) { this.name = name; }

        private static Language Get(string name)
        {
            if (!languages.TryGetValue(name, out Language language)) languages[name] = language = new Language(name);
            return language;
        }

        public static Language currentLanguage
        {
            get
            {
                string name = Console.FindConVarStatic("language")?.GetString();
                return Get(string.IsNullOrEmpty(name) ? "en" : name);
            }
        }

        public static void Register(string language, string token, string text)
        {
            if (language == null || token == null) throw new ArgumentNullException(language == null ? nameof(language) : nameof(token));
            Get(language).strings[token] = text ?? "";
        }

        /// <summary>The token's text in the current language, else in English, else the token itself.</summary>
        public static string GetString(string token)
        {
            if (token == null) return null;
            if (currentLanguage.strings.TryGetValue(token, out string text)) return text;
            if (languages.TryGetValue("en", out Language english) && english.strings.TryGetValue(token, out text)) return text;
            return token;
        }
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        public readonly string name;
        private string value;

        public BaseConVar(string name, string defaultValue)
        {
            this.name = name;
            value = defaultValue;
        }

        public string GetString() => value;
        public void SetString(string newValue) { value = newValue ?? ""; }
    }
}
