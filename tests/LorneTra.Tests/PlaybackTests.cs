using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace LorneTra.Tests;

public sealed class PlaybackTests
{
    private static readonly MediaEntry[] Three = [new("a", "/a.mp3", "Music"), new("b", "/b.mp3", "Music"), new("c", "/c.mp3", "Music")];

    [Fact]
    public void QueueStopsAtItsEndsUnlessRepeating()
    {
        Assert.Equal(1, PlaybackQueue.NextIndex(Three, 0, 1, false, false));
        // -1 means there is no next item: the end was reached and repeat is off.
        Assert.Equal(-1, PlaybackQueue.NextIndex(Three, 2, 1, false, false));
        Assert.Equal(0, PlaybackQueue.NextIndex(Three, 2, 1, false, true));
        // With repeat on, stepping back from the first item wraps to the last.
        Assert.Equal(2, PlaybackQueue.NextIndex(Three, 0, -1, false, true));
        // An empty list yields -1 whatever shuffle and repeat say.
        Assert.Equal(-1, PlaybackQueue.NextIndex([], 0, 1, true, true));
    }

    [Fact]
    public void ShuffleNeverRepeatsTheCurrentItem()
    {
        // With two items and the second current, shuffle can only choose index 0. The loop repeats
        // because the choice is random.
        for (int i = 0; i < 50; i++) Assert.Equal(0, PlaybackQueue.NextIndex(Three[..2], 1, 1, true, false));
    }

    [Fact]
    public void AccelerationModesMapToVlcOptions()
    {
        Assert.Equal(["--avcodec-hw=any", "--vout=direct3d11"], VideoAcceleration.Options(VideoAcceleration.Preferred));
        Assert.Equal(["--avcodec-hw=none", "--vout=wingdi"], VideoAcceleration.Options("Unknown mode"));
    }

    [Fact]
    public void GpuMarkerLeftByACrashForcesRecoveryOnce()
    {
        string folder = Directory.CreateTempSubdirectory("lornetra-").FullName;
        try
        {
            // Mark followed by Clear must leave no marker file behind.
            using (var clean = new GpuRecoveryGuard(folder)) { Assert.True(clean.Mark()); clean.Clear(); }
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "PlaybackRecovery")));
            // A marker file written here stands for a session that ended without Clear.
            File.WriteAllBytes(Path.Combine(folder, "PlaybackRecovery", "gpu-" + Guid.NewGuid().ToString("N") + ".session"), [1]);
            Assert.True(new GpuRecoveryGuard(folder).RecoveryRequired);
            // Detecting recovery deletes the markers, so the next guard reports none.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "PlaybackRecovery")));
            Assert.False(new GpuRecoveryGuard(folder).RecoveryRequired);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task BackgroundWorkYieldsToStartingPlayback()
    {
        var clock = Stopwatch.StartNew();
        await BackgroundWork.YieldToPlayback(CancellationToken.None);
        // With no playback pending, the yield returns almost at once.
        Assert.True(clock.ElapsedMilliseconds < 100);
        BackgroundWork.PrioritizePlayback();
        clock.Restart();
        await BackgroundWork.YieldToPlayback(CancellationToken.None);
        // After PrioritizePlayback, background work waits at least one second.
        Assert.True(clock.ElapsedMilliseconds >= 1000);
        BackgroundWork.PrioritizePlayback();
        // Cancelling after 150 ms must end that wait early.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BackgroundWork.YieldToPlayback(new CancellationTokenSource(150).Token));
    }

    private static async Task<NamedPipeClientStream> Connect(string token)
    {
        var client = new NamedPipeClientStream(".", "LorneTra-" + token, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        return client;
    }

    [Fact]
    public async Task DockCommandIsAnsweredOverThePipe()
    {
        string token = Guid.NewGuid().ToString("N");
        BridgeRequest? seen = null;
        using var bridge = new DockBridge(token, request => { seen = request; return Task.FromResult(new BridgeReply("Song", true, [7, 8])); }, () => { });
        using var client = await Connect(token);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new BridgeRequest("next"));
        // Each frame is a 4-byte length in native byte order, followed by that many bytes of JSON.
        await client.WriteAsync(BitConverter.GetBytes(payload.Length)); await client.WriteAsync(payload);
        var header = new byte[4]; await client.ReadExactlyAsync(header);
        var reply = new byte[BitConverter.ToInt32(header)]; await client.ReadExactlyAsync(reply);
        Assert.Equal("next", seen?.Command);
        var answer = JsonSerializer.Deserialize<BridgeReply>(reply)!;
        Assert.Equal(("Song", true), (answer.Title, answer.Tucked));
        Assert.Equal([7, 8], answer.Preview);
    }

    [Fact]
    public async Task BadDockFrameEndsTheSession()
    {
        string token = Guid.NewGuid().ToString("N");
        var disconnected = new TaskCompletionSource();
        using var bridge = new DockBridge(token, _ => throw new InvalidOperationException("not reached"), () => disconnected.TrySetResult());
        using var client = await Connect(token);
        // This length header counts as a bad frame. The test passes only if the disconnect
        // callback fires within five seconds.
        await client.WriteAsync(BitConverter.GetBytes(99_999));
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
