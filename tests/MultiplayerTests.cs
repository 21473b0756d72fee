/*
 * Covers the split between client and server. A client reports raider deaths to the server over
 * routed RPCs and repeats each report until it is acknowledged. The server checks each report
 * before counting it, and a client follows the siege published in the world's global key while
 * leaving host commands to the server. Clients are simulated with Load(server: false) and Publish.
 * The server checks feed hand-built packages to HandleRoutedRPC and count what Rpc.m_sent
 * recorded.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SiegeNights.Tests;

public class MultiplayerTests : WorldTest
{
    private const string Report = SiegeDirector.ReportRpc, Ack = SiegeDirector.AckRpc;
    private static ZRoutedRpc Rpc => ZRoutedRpc.instance;
    private static SiegeState Current => SiegePlugin.Current;

    /// <summary>Publishes a server's siege in the world key, as the server's keys reach a client.</summary>
    private static void Publish(SiegeState state)
    {
        ZoneSystem.instance.SetGlobalKey("siegenights_event " + state.Encode());
        Wait(1.5f);
    }

    /// <summary>
    /// Builds a new state on every access. Its Id of 77 matches the tag given to the raiders
    /// spawned in the client test.
    /// </summary>
    private static SiegeState Assault => new()
    {
        Id = 77L, Phase = Phase.Assault, Center = new(0.75f, 32f, 10f), Wave = 1, Waves = 3, Released = 5, AliveLimit = 14, HealthMultiplier = .6f, Seconds = 100f,
    };

    /// <summary>
    /// Reads a copy made from the routed package's bytes, so s.Data keeps its read position. The
    /// inner package holds the siege id as a long, then wave and slot as ints, then the raider's
    /// ZDOID; Send below writes the same order.
    /// </summary>
    private static ZDOID Reported(ZPackage data) { var report = new ZPackage(data.GetArray()).ReadPackage(); report.ReadLong(); report.ReadInt(); report.ReadInt(); return report.ReadZDOID(); }
    /// <summary>
    /// Counts only the reports sent to the server about the given raider.
    /// </summary>
    private static int Sends(ZDOID raider) => Rpc.m_sent.Count(s => s.Target == Game.ServerId && s.Method == Report && Reported(s.Data) == raider);

    [Fact]
    public void AClientResendsADeathReportUntilTheServerAcknowledges()
    {
        Load(server: false);
        Publish(Assault);
        var ids = new[] { 1, 2 }.Select(slot =>
        {
            var data = RaiderCombat.Data(Spawn("Greydwarf", new Vector3(0f, 32f, 30f), 77L));
            data.Set(SiegeDirector.WaveKey, 1);
            data.Set(SiegeDirector.SlotKey, slot);
            return data.m_uid;
        }).ToArray();
        Strike(Player.m_localPlayer);
        Engine.Frame(Step);
        // The inner report is 36 bytes: an 8-byte id, two 4-byte ints, a 12-byte ZDOID (a long and
        // a uint) and two 4-byte floats.
        Assert.Equal(36, new ZPackage(Rpc.m_sent[0].Data.GetArray()).ReadPackage().Size());
        Wait(3);
        // Without an acknowledgement, the first raider's report has been sent four times after 3
        // seconds.
        Assert.Equal(4, Sends(ids[0]));
        // An acknowledgement from peer 5, which is not the server, is ignored, and the report is
        // sent once more.
        Rpc.HandleRoutedRPC(5L, Ack, ZRoutedRpc.Pack(ids[0]));
        Wait(1);
        Assert.Equal(5, Sends(ids[0]));
        Rpc.HandleRoutedRPC(Game.ServerId, Ack, ZRoutedRpc.Pack(ids[0]));
        Wait(20);
        var total = Sends(ids[1]);
        Wait(3);
        // The server's acknowledgement stops the first raider's report at 5 sends. The
        // unacknowledged second report also stops by itself, since its count is the same before
        // and after 3 more seconds.
        Assert.Equal((5, total), (Sends(ids[0]), Sends(ids[1])));
        // The unacknowledged report is sent 20 or 21 times in all before it stops.
        Assert.InRange(total, 20, 21);
    }

    [Fact]
    public void TheServerCountsOnlyAReportItCanCheck()
    {
        Load();
        Outpost();
        // At 1.9 days the day fraction is 0.9, the same nighttime that tod 0.9 gives in other
        // tests.
        ZNet.instance.m_netTime = 1.9 * EnvMan.instance.m_dayLengthSec;
        Run("siege test");
        Wait(25);
        ZNet.instance.m_peers.Add(new ZNetPeer(5L));
        ZNet.instance.m_peers.Add(new ZNetPeer(6L));
        var raiders = Raiders.Select(RaiderCombat.Data).OrderBy(z => z.GetInt(SiegeDirector.SlotKey)).ToArray();
        // Peer 5 now owns every raider, so only reports from 5 can match the raider's owner.
        foreach (var raider in raiders) raider.SetOwner(5L);
        int Acks() => Rpc.m_sent.Count(s => s.Target == 5L && s.Method == Ack);
        void Send(long sender, long id, int wave, int slot, ZDOID raider, float player = 10f, float all = 20f, bool extra = false)
        {
            var report = new ZPackage();
            report.Write(id); report.Write(wave); report.Write(slot); report.Write(raider); report.Write(player); report.Write(all);
            if (extra) report.Write(0);
            Rpc.HandleRoutedRPC(sender, Report, ZRoutedRpc.Pack(report));
        }
        var (id, uid) = (Current.Id, raiders[0].m_uid);
        // Each of these reports is neither counted nor acknowledged: from an unknown peer, with a
        // trailing extra field, or with the wrong siege id, wave or slot. The last one comes from
        // peer 6, which does not own the raider.
        Send(9L, id, 1, 1, uid);
        Send(5L, id, 1, 1, uid, extra: true);
        Send(5L, id + 1, 1, 1, uid);
        Send(5L, id, 2, 1, uid);
        Send(5L, id, 1, 2, uid);
        Send(6L, id, 1, 1, uid);
        Assert.Equal((0, 0), (Current.Fallen, Acks()));
        // Player damage of 30 above a total of 20 is acknowledged but not counted.
        Send(5L, id, 1, 1, uid, player: 30f);
        Assert.Equal((0, 1), (Current.Fallen, Acks()));
        Send(5L, id, 1, 1, uid);
        Send(5L, id, 1, 1, uid);
        // The valid report counts once. The repeated copy is acknowledged again but does not raise
        // Fallen beyond 1.
        Assert.Equal((1, 3), (Current.Fallen, Acks()));

        raiders[1].SetPosition(new Vector3(400f, 32f, 400f));
        raiders[2].SetPosition(new Vector3(400f, 32f, 400f));
        // Reload resets the sent list, so the acknowledgement count starts again, and peer 5 has
        // to be added once more.
        Reload();
        ZNet.instance.m_peers.Add(new ZNetPeer(5L));
        // The report for raiders[2] is refused because that raider holds slot 3. The report for
        // raiders[1] counts even though the raider stands far from the center.
        Send(5L, id, 1, 2, raiders[2].m_uid);
        Send(5L, id, 1, 2, raiders[1].m_uid);
        Assert.Equal((2, 1), (Current.Fallen, Acks()));

        foreach (var raider in raiders.Skip(2)) raider.SetOwner(Game.ServerId);
        Strike(Player.m_localPlayer);
        Wait(2);
        Assert.Equal(Phase.Breather, Current.Phase);
        // A wave-2 report that arrives during the breather gets no acknowledgement.
        Send(5L, id, 2, 3, raiders[2].m_uid);
        Assert.Equal(1, Acks());
    }

    [Fact]
    public void AClientFollowsTheServerAndLeavesHostCommandsToIt()
    {
        Load(server: false);
        Assert.Equal("No siege is active.", Run("siege"));
        foreach (var action in new[] { "start", "test", "check", "outpost", "reload", "stop" })
            Assert.Equal("The world host can run this command.", Run("siege " + action));
        Assert.Equal("20-second warning preview. Close the console and look toward the storm.", Run("siege omen"));
        Publish(Assault);
        // The published state sets no Difficulty, and the status reads it as Easy. Wave 1 targets
        // Defenders, and Released gives the 5 in 0/5.
        Assert.StartsWith("Easy siege: Assault, wave 1/3, target Defenders. 0/5 defeated.", Run("siege status"));
        Assert.Equal("A siege is already active.", Run("siege omen"));
    }
}
