/*
 * Binds entries in a config file and lets the server's values override those of the clients. Each
 * getter returns the local value until the server's answer arrives and the server's value after
 * that, clamped either way. On Register, a client asks the server over a routed RPC. The server
 * writes every entry in order and the client reads them back in the same order, so both sides must
 * declare the same entries in the same order. A static list tracks every instance so they can be
 * registered and unregistered together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Gunworks
{
  // A file in the config directory, with the values the server keeps for its players.
  public sealed class SyncedConfig
  {
    private readonly IModHost host;
    private readonly ConfigFile file;
    private readonly List<Entry> entries = [];
    private readonly string ask;
    private readonly string answer;
    private bool fromServer;
    /// <summary>
    /// Every instance ever constructed, until UnregisterAll clears the list.
    /// </summary>
    private static readonly List<SyncedConfig> all = [];

    public SyncedConfig(IModHost host, string fileName, string keys)
    {
      this.host = host;
      file = new ConfigFile(Path.Combine(Paths.ConfigPath, fileName), true);
      ask = keys + "_settings_ask";
      answer = keys + "_settings";
      all.Add(this);
    }

    public void Start()
    {
      if (ZRoutedRpc.instance != null && ZNet.instance)
      {
        Register(ZRoutedRpc.instance);
      }
    }

    public event Action Received;

    /// <summary>
    /// The clamp runs on every read, for local and server values alike: with min 0 and max 10, a
    /// configured 15 reads as 10.
    /// </summary>
    public Func<float> Float(string section, string key, float value, string description, float min, float max) =>
      Add(section, key, value, description, v => Mathf.Clamp(v, min, max));

    public Func<bool> Bool(string section, string key, bool value, string description) =>
      Add(section, key, value, description, v => v);

    public Func<string> Text(string section, string key, string value, string description) =>
      Add(section, key, value, description, v => v);

    private Func<T> Add<T>(string section, string key, T value, string description, Func<T, T> clamp)
    {
      Entry<T> entry = new()
      {
        local = file.Bind(section, key, value, description),
        owner = this,
        clamp = clamp
      };
      entries.Add(entry);
      // The delegate reads the entry on every call, so file edits and server answers show up
      // without fetching again.
      return () => entry.Value;
    }

    internal static void RegisterAll(ZRoutedRpc rpc)
    {
      foreach (SyncedConfig c in all)
      {
        c.Register(rpc);
      }
    }

    internal static void UnregisterAll()
    {
      foreach (SyncedConfig c in all)
      {
        Guns.UnregisterRpc(c.ask, c.answer);
      }

      all.Clear();
    }

    private void Register(ZRoutedRpc rpc)
    {
      // Old handlers go first so a second Register adds no duplicates; fromServer is reset so
      // local values apply until a new answer arrives.
      Guns.UnregisterRpc(ask, answer);
      rpc.Register(ask, OnAsk);
      rpc.Register<ZPackage>(answer, OnAnswer);
      fromServer = false;
      // Only clients ask; the server uses its own values.
      if (!ZNet.instance.IsServer())
      {
        rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), ask);
      }
    }

    private void OnAsk(long sender)
    {
      if (!ZNet.instance.IsServer())
      {
        return;
      }

      ZPackage pkg = new();
      foreach (Entry entry in entries)
      {
        entry.Write(pkg);
      }

      ZRoutedRpc.instance.InvokeRoutedRPC(sender, answer, pkg);
    }

    private void OnAnswer(long sender, ZPackage pkg)
    {
      // Answers from any peer other than the server are ignored.
      if (sender != ZRoutedRpc.instance.GetServerPeerID())
      {
        return;
      }

      foreach (Entry entry in entries)
      {
        // Reads in list order, matching the order OnAsk wrote in.
        entry.Read(pkg);
      }

      fromServer = true;
      host.Log.LogInfo(host.Name + " settings from the server: " +
                       string.Join(", ", entries.ConvertAll(e => e.Show())));
      Received?.Invoke();
    }

    private abstract class Entry
    {
      public abstract void Write(ZPackage pkg);
      public abstract void Read(ZPackage pkg);
      public abstract string Show();
    }

    private sealed class Entry<T> : Entry
    {
      public ConfigEntry<T> local;
      public T server;
      public SyncedConfig owner;
      public Func<T, T> clamp;

      public T Value => clamp(owner.fromServer ? server : local.Value);

      public override void Write(ZPackage pkg)
      {
        // Float and bool are written as such; any other type is written as a string, and Text is
        // the only other kind Add makes.
        switch ((object)Value)
        {
          case float f:
            pkg.Write(f);
            break;
          case bool b:
            pkg.Write(b);
            break;
          default:
            pkg.Write((string)(object)Value);
            break;
        }
      }

      public override void Read(ZPackage pkg)
      {
        // The reader is chosen by T rather than by the data, since the package carries no type
        // tags.
        object value = typeof(T) == typeof(float) ? pkg.ReadSingle()
          : typeof(T) == typeof(bool) ? pkg.ReadBool()
          : pkg.ReadString();
        server = (T)value;
      }

      public override string Show() => $"{local.Definition.Key} {Value}";
    }
  }
}
