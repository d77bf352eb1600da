// The start: loads PeakMode as BepInEx does into the stand-in world and runs its frames at 60 per second.
// Usage: dotnet run --project example [players]   then, a line at a time on standard input:
// a key name (F7, F8, F9, Alpha1..Alpha9, Z, Space, LeftAlt, ...) pressed for one frame, or "wait N" (seconds).
using System;
using System.IO;
using PeakMode.Example;
using UnityEngine;

int players = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 3;
StandInWorld.Start(players, Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
StandInWorld.RunSeconds(0.5f);

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    if (line.StartsWith("wait ") && float.TryParse(line.Substring(5), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float seconds))
        StandInWorld.RunSeconds(seconds);
    else if (Enum.TryParse(line, true, out KeyCode key))
    {
        StandInHost.Press(key);
        StandInHost.Step(StandInWorld.FrameSeconds);
    }
    else Console.Error.WriteLine("unknown input: " + line);
}
