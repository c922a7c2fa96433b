/*
 * The host's part, as BepInEx and the game do it: the config path, the plugins loaded (the mod,
 * then the example add-on), a world started with a local player and a few seconds of frames.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Gunworks;

namespace Example;

public static class ExampleHost
{
    public static Player Boot(string configPath)
    {
        Paths.ConfigPath = configPath;
        Chainloader.Load(typeof(GunworksPlugin).Assembly, typeof(FieldGunPlugin).Assembly);
        return World.Start();
    }

    private static void Main()
    {
        Boot(Path.Combine(AppContext.BaseDirectory, "config"));
        World.Run(3f);
    }
}
