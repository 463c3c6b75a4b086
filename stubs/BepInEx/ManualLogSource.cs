// Stand-in for BepInEx 5's log source (BepInEx.Logging.ManualLogSource): writes
// `[Level  :    Source] message` lines to standard output, as BepInEx's console does.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    private void Write(string level, object data)
    {
        Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
