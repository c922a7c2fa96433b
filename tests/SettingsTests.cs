/*
 * Checks settings sync between a server and its clients. A client asks the server for values at
 * start, the server answers whoever asks, and only answers that come from the server peer replace
 * local values. Replacing the values rebuilds the hammer and changes what rounds may damage. A
 * later fresh start brings the local values back. The last test checks a SyncedConfig directly:
 * received floats are clamped to their declared range, text is taken as sent, and the Received
 * event fires once for each answer.
 */
using System.Linq;
using Gunworks;
using UnityEngine;
using Xunit;
using static Kit;

public class SettingsTests
{
    [Fact]
    public void AClientAsksTheServerWhenAGameStartsAndTheServerAnswersAnAsk()
    {
        // As a client, starting the game sends the ask to the server peer and registers the
        // handlers for the answer and for gw_give.
        Stage.Begin(client: true);
        Assert.Contains((ZNet.ServerPeer, "gw_settings_ask"), ZRoutedRpc.instance.m_sent);
        Assert.True(ZRoutedRpc.instance.m_functions.ContainsKey("gw_settings".GetStableHashCode()));
        Assert.True(ZRoutedRpc.instance.m_functions.ContainsKey("gw_give".GetStableHashCode()));

        // Started as a server, no ask goes out. An ask from peer 7 is answered to peer 7 alone.
        Stage.Begin();
        Assert.DoesNotContain(ZRoutedRpc.instance.m_sent, s => s.method == "gw_settings_ask");
        string log = Stage.During(() => ZRoutedRpc.instance.Receive(7, "gw_settings_ask"));
        Assert.Contains((7L, "gw_settings"), ZRoutedRpc.instance.m_sent);
        Assert.Contains("gunworks settings from the server: BreakAllBuildings False", log);
    }

    [Fact]
    public void TheServersAnswerReplacesTheLocalValuesRebuildsTheHammerAndDecidesWhatBreaks()
    {
        Player player = Stage.Begin(client: true);
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        // A wall made by another player's id, about 30 m past the gun. While BreakAllBuildings is
        // false, a shot leaves its health at full.
        Piece theirs = Thing<WearNTear>("wall", new Vector3(0f, 2f, 36f), "piece", new Vector3(2f, 4f, 0.5f)).AddComponent<Piece>();
        theirs.SetCreator(424242);
        Gun manned = Man(player, gun);
        Shoot(player, theirs.transform.position, 0.05f);
        Assert.Equal(1f, theirs.GetComponent<WearNTear>().GetHealthPercentage());

        ZPackage answer = new();
        answer.Write(true);
        // The same answer from peer 7, which is not the server peer, changes nothing.
        ZRoutedRpc.instance.Receive(7, "gw_settings", answer);
        Assert.False(Guns.BreakAllBuildings());
        string log = Stage.During(() => ZRoutedRpc.instance.Receive(ZNet.ServerPeer, "gw_settings", answer));
        Assert.Contains("gunworks settings from the server: BreakAllBuildings True", log);
        Assert.Contains("Field Gun on the hammer, station forge", log);
        Assert.True(Guns.BreakAllBuildings());
        int before = manned.Rounds;
        Fire(player, 0.05f);
        World.Run(0.3f);
        // One short burst spends exactly one round, and that round takes the other player's wall
        // from 1.0 to 0.8.
        Assert.Equal(before - 1, manned.Rounds);
        Assert.Equal(0.8f, theirs.GetComponent<WearNTear>().GetHealthPercentage());

        // A fresh client start drops the server's value and goes back to the local false.
        Stage.Begin(client: true);
        Assert.False(Guns.BreakAllBuildings());
    }

    [Fact]
    public void AFloatFromTheServerIsClampedToItsRange()
    {
        Stage.Begin();
        SyncedConfig config = new(Host("tuning"), "tuning.cfg", "tune");
        // The float's declared range is 0 to 10 with a default of 5.
        var speed = config.Float("Drive", "Speed", 5f, "how fast", 0f, 10f);
        var word = config.Text("Drive", "Word", "go", "what is said");
        int received = 0;
        config.Received += () => received++;
        config.Start();
        Assert.Equal(5f, speed());
        ZPackage answer = new();
        // Values are read in the order they were declared: the float first, then the text. 50 is
        // clamped to 10.
        answer.Write(50f);
        answer.Write("stop");
        ZRoutedRpc.instance.Receive(ZNet.ServerPeer, "tune_settings", answer);
        Assert.Equal((10f, "stop", 1), (speed(), word(), received));
    }
}
