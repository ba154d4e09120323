// Stand-in for BepInEx.Logging: ManualLogSource, writing BepInEx-style lines to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>A named log source; each call writes "[Level  :Source] message" to the current Console.Out.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        // Console.Out is read at each call, so a redirected output (tests) gets the line.
        private void Write(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
