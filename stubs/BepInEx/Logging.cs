// Plain stand-in for the BepInEx 5 mod loader's logging: each line goes to the console and to
// LogOutput.log in the BepInEx folder.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        /// <summary>Writes <c>[Level: Source] message</c>; plug-ins may log from any thread.</summary>
        void Log(string level, object data)
        {
            var line = $"[{level}: {SourceName}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null)
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
