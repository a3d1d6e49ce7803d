// Connects to OBS (OBS_WS_ADDRESS, OBS_WS_PASSWORD), prints its scenes, transitions, studio mode
// and record directory, and switches to the scene given as the first argument.
using System;
using System.Threading;
using OBSWSNeo;

// Drives an OBSWebSokcet through its callbacks and blocking getters. The three events are set only
// by handlers registered before Connect, so even a callback that fires during Connect is seen. The
// program waits on these events instead of polling isConnected. It exits with 1 if no connection
// came within ten seconds, and otherwise with 0, even when no transition was seen.
var obs = new OBSWebSokcet
{
    Address = Environment.GetEnvironmentVariable("OBS_WS_ADDRESS") ?? "ws://127.0.0.1:4455",
    Password = Environment.GetEnvironmentVariable("OBS_WS_PASSWORD") ?? ""
};
var connected = new ManualResetEventSlim();
var disconnected = new ManualResetEventSlim();
var transitionEnded = new ManualResetEventSlim();
obs.onConnected = () => connected.Set();
obs.onDisconnected = () => disconnected.Set();
obs.onSceneTransitionEnded = name =>
{
    Console.WriteLine($"Transition ended: {name}");
    transitionEnded.Set();
};

obs.Connect();
// WaitAny returns 0 only if connected was signalled first. It returns 1 if onDisconnected fired,
// or WaitHandle.WaitTimeout if neither fired within 10000 ms.
if (WaitHandle.WaitAny(new[] { connected.WaitHandle, disconnected.WaitHandle }, 10000) != 0)
{
    // Checking disconnected again tells a closed or refused connection apart from a plain timeout.
    Console.WriteLine(disconnected.IsSet
        ? $"No connection to {obs.Address}: OBS is not there, or closed it (wrong password?)"
        : $"OBS at {obs.Address} did not answer");
    return 1;
}
Console.WriteLine($"Connected to {obs.Address}");
foreach (var scene in obs.GetSceneList())
{
    Console.WriteLine($"Scene: {scene}");
    foreach (var item in obs.GetSceneItemList(scene))
    {
        Console.WriteLine($"  {item.SourceName} ({item.SourceType})");
    }
}
Console.WriteLine($"Program scene: {obs.GetCurrentProgramScene()}");
Console.WriteLine($"Transitions: {string.Join(", ", obs.GetSceneTransitionList())}");
Console.WriteLine($"Current transition: {obs.GetCurrentSceneTransition()}");
Console.WriteLine($"Studio mode: {obs.GetStudioModeEnabled()}");
Console.WriteLine($"Record directory: {obs.GetRecordDirectory()}");
if (args.Length > 0)
{
    obs.SetCurrentProgramScene(args[0]);
    // A missing transition only prints a line and does not change the exit code.
    if (!transitionEnded.Wait(10000))
    {
        Console.WriteLine($"No transition to {args[0]} ended");
    }
}
obs.Disconnect();
// Reports whether onDisconnected had run by the time Disconnect returned.
Console.WriteLine(disconnected.IsSet ? "Disconnected" : "Still connected");
return 0;
