using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LMS511;
using LMS511Device;
using Xunit;

public class JobTests
{
    static readonly int[] Distances = { 1000, 0, 1200, 90000, 1500 };

    // Polls for up to 10 s.
    static void WaitFor(Func<bool> done)
    {
        // 200 polls of 50 ms; the final check makes a timeout fail the test.
        for (var t = 0; t < 200 && !done(); t++)
            Thread.Sleep(50);
        Assert.True(done());
    }

    [Fact]
    public void NewScansBecomeFilteredPoints()
    {
        new Device(-5, 0.5, Distances).Listen(21120);
        var lidar = Program.Start(new[] { "127.0.0.1:21120", "-4", "10", "0", "80000", "mirror" });
        WaitFor(() => lidar.frame >= 3);
        // The device sends angles -5 to -3 in 0.5 steps. The test expects only the first, third
        // and fifth points, with the sign of th flipped; the 0 and 90000 distances are gone.
        Assert.Equal(new[] { "5:1000", "4:1200", "3:1500" }, lidar.cachedLidar.Select(p => $"{p.th}:{p.d}"));
        // Repeated scans are skipped, so frames never outnumber the scans counted.
        Assert.True(lidar.frame <= lidar.scanC);
    }

    [Fact]
    public void ReconnectsAfterFailure()
    {
        var lidar = Program.Start(new[] { "127.0.0.1:21121" });
        // No device is listening yet, so at least two connection attempts show the client retries
        // after a failure.
        WaitFor(() => lidar.ConnectTimes >= 2);
        new Device(-5, 0.5, Distances).Listen(21121);
        WaitFor(() => lidar.frame > 0);
    }

    [Fact]
    public void CutOrMalformedReplyReconnectsAndClosesSocket()
    {
        var server = new TcpListener(IPAddress.Loopback, 21122);
        server.Start();
        var lidar = Program.Start(new[] { "127.0.0.1:21122" });
        // A reply cut before its 0x03 ends the read and reconnects.
        using (var cut = server.AcceptTcpClient())
        {
            cut.GetStream().Read(new byte[64], 0, 64);
            cut.GetStream().Write(new byte[] { 0x02, 0x61 }, 0, 2);
        }
        WaitFor(() => lidar.ConnectTimes >= 2);
        // After a malformed reply the client closes its socket before reconnecting.
        using var malformed = server.AcceptTcpClient();
        var ns = malformed.GetStream();
        ns.Read(new byte[64], 0, 64);
        ns.Write(new byte[] { 0x02, 0x78, 0x03 }, 0, 3);
        ns.ReadTimeout = 3000;
        // A read returning 0 means the client closed its end.
        Assert.Equal(0, ns.Read(new byte[64], 0, 64));
    }

    [Fact]
    public void AddressWithoutPortUsesDefaultPort()
    {
        new Device(-5, 0.5, Distances).Listen(2112);
        var lidar = Program.Start(new[] { "127.0.0.1" });
        WaitFor(() => lidar.frame > 0);
        // With the default filter, four of the five distances are expected, so the zero distance
        // is dropped.
        Assert.Equal(4, lidar.cachedLidar.Length);
    }

    [Fact]
    public void RequestIsScanDataTelegram()
    {
        var bytes = new MainIOObject().HexToBytes("02 73 52 4E 20 4C 4D 44 73 63 61 6E 64 61 74 61 03");
        Assert.Equal("\x02sRN LMDscandata\x03", System.Text.Encoding.ASCII.GetString(bytes));
    }
}
