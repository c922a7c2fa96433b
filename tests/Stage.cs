using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The example's start, shared by the tests: the plugins load once, as in one run of the game, and
/// every test gets a fresh world. The log is kept from the start.
/// </summary>
public static class Stage
{
    static readonly StringWriter log = new();
    public static string ConfigPath { get; private set; }

    public static Player Begin(bool client = false)
    {
        World.Client = client;
        UnityEngine.Random.InitState(7);
        if (ConfigPath == null)
        {
            Console.SetOut(log);
            ConfigPath = Path.Combine(Path.GetTempPath(), "gunworks-tests-" + Guid.NewGuid().ToString("N"));
            return ExampleHost.Boot(ConfigPath);
        }
        World.End();
        return World.Start();
    }

    public static string Log => log.ToString();

    /// <summary>The log written while the action ran.</summary>
    public static string During(Action action)
    {
        int from = log.GetStringBuilder().Length;
        action();
        return log.ToString()[from..];
    }

    public static T Find<T>(string name) where T : Component =>
        Frames.Live.Where(go => go.name == name).Select(go => go.GetComponent<T>()).First(c => c != null);
}
