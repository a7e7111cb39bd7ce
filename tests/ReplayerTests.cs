/*
 * Starts Replayer.exe under mono with a mode, a window handle printed by a game process and output
 * sizes, then writes text requests to its stdin and parses binary records from its stdout. Game,
 * Replayer and Start all register every process in one list, which Dispose kills and frees after
 * each test. Request must write and flush a line before any record is read back, and Fails must be
 * the last call on a replayer, since it drains stderr and waits for exit.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs bin/Replayer.exe under mono as the parent program does, against the game stand-in: lines
/// to its stdin, records from its stdout.
/// </summary>
public sealed class ReplayerTests : IDisposable {
    /// <summary>
    /// Four levels up from the test output folder, where Replayer.exe and the game executable are
    /// expected.
    /// </summary>
    private static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../bin"));
    private readonly List<Process> started = new();

    private Process Start(string file, string arguments) {
        // All three streams are redirected, so a test that never reads stderr can still inspect it
        // through Fails.
        ProcessStartInfo start = new(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        Process process = Process.Start(start)!;
        started.Add(process);
        return process;
    }

    /// <summary>
    /// The game writes its window handle as its first stdout line, and the replayer receives it
    /// unchanged as text. Passing exe runs a copy under another file name.
    /// </summary>
    private (Process Process, string Window) Game(int width, int height, string? exe = null) {
        Process game = Start(exe ?? Path.Combine(Bin, "iRacingSim64DX11.exe"), $"{width} {height}");
        return (game, game.StandardOutput.ReadLine()!);
    }

    private Process Replayer(string arguments, string? bin = null) => Start("mono", $"{Path.Combine(bin ?? Bin, "Replayer.exe")} {arguments}");

    /// <summary>
    /// Flush is needed so the line reaches the replayer before the caller blocks reading its
    /// answer.
    /// </summary>
    private static BinaryReader Request(Process replayer, string line) {
        replayer.StandardInput.WriteLine(line);
        replayer.StandardInput.Flush();
        return new BinaryReader(replayer.StandardOutput.BaseStream);
    }

    /// <summary>
    /// ReadToEnd returns only once the replayer closes stderr, so this blocks until the process is
    /// finishing; exit code 1 marks a refused run.
    /// </summary>
    private static string Fails(Process replayer) {
        string error = replayer.StandardError.ReadToEnd().Trim();
        replayer.WaitForExit();
        Assert.Equal(1, replayer.ExitCode);
        return error;
    }

    /// <summary>
    /// The broadcast record: payload length, width, height, count and Unix ms, then the NV12 pixels.
    /// </summary>
    private static (int Length, int Width, int Height, int Count, byte[] Pixels) BroadcastFrame(Process replayer) {
        BinaryReader record = Request(replayer, "frame");
        (int length, int width, int height, int count, double _) = (record.ReadInt32(), record.ReadInt32(), record.ReadInt32(), record.ReadInt32(), record.ReadDouble());
        return (length, width, height, count, record.ReadBytes(length));
    }

    /// <summary>
    /// The replay record: slot id, its handle in the parent, width, height, count, submit and wait ms.
    /// </summary>
    private static (int Slot, long Handle, int Width, int Height, int Count) ReplayFrame(Process replayer) {
        BinaryReader record = Request(replayer, "frame");
        (int, long, int, int, int) result = (record.ReadInt32(), record.ReadInt64(), record.ReadInt32(), record.ReadInt32(), record.ReadInt32());
        record.ReadDouble();
        record.ReadDouble();
        return result;
    }

    /// <summary>
    /// The same folder without gstreamer/, so replay scales through its own shader chain.
    /// </summary>
    private static string WithoutGStreamer() {
        // Only top-level files are linked, so subfolders such as gstreamer/ are absent from the
        // new folder.
        string folder = Directory.CreateTempSubdirectory("replayer").FullName;
        foreach (string file in Directory.GetFiles(Bin)) {
            File.CreateSymbolicLink(Path.Combine(folder, Path.GetFileName(file)), file);
        }
        return folder;
    }

    public void Dispose() {
        foreach (Process process in started) {
            // Processes that already exited, such as refused replayers, are only disposed.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }

    [Fact]
    public void BroadcastSendsTheCroppedWindowAsNv12() {
        Process replayer = Replayer($"broadcast {Game(2560, 1080).Window} 1280 720");
        for (int count = 1; count <= 2; count++) {
            (int Length, int Width, int Height, int Count, byte[] Pixels) frame = BroadcastFrame(replayer);
            // 1382400 is 1280 × 720 × 3 / 2: a 921600-byte luma plane plus a 460800-byte
            // interleaved chroma plane.
            Assert.Equal((1382400, 1280, 720, count), (frame.Length, frame.Width, frame.Height, frame.Count));
            // The centred 1920-wide crop holds 1280 white columns, scaled to 853; uncropped they would be 640.
            Assert.InRange(frame.Pixels.Skip(360 * 1280).Take(1280).Count(luma => luma > 128), 850, 856);
        }
        // Closing stdin ends the request loop, which must then exit with code 0.
        replayer.StandardInput.Close();
        replayer.WaitForExit();
        Assert.Equal(0, replayer.ExitCode);
    }

    [Fact]
    public void BroadcastRefusesWrongSizesWindowsAndRequests() {
        Assert.Equal("Invalid GStreamer frame size.", Fails(Replayer("broadcast 1 100 100")));

        string other = Path.Combine(Directory.CreateTempSubdirectory("replayer").FullName, "OtherGame.exe");
        File.Copy(Path.Combine(Bin, "iRacingSim64DX11.exe"), other);
        // The copied executable runs under another file name, so the process-name check fails.
        Assert.Equal("The window does not belong to iRacing.", Fails(Replayer($"broadcast {Game(640, 360, other).Window} 1280 720")));

        (Process game, string window) = Game(640, 360);
        Process replayer = Replayer($"broadcast {window} 1280 720");
        // A line that is not exactly "frame" is refused.
        Request(replayer, "frames");
        Assert.Equal("Invalid frame request.", Fails(replayer));

        replayer = Replayer($"broadcast {window} 1280 720");
        Assert.Equal(1382400, BroadcastFrame(replayer).Length);
        game.Kill();
        game.WaitForExit();
        // Stdin is closed right after the request so the replayer cannot wait for further input
        // once the window is gone.
        replayer.StandardInput.WriteLine("frame");
        replayer.StandardInput.Close();
        Assert.Equal("Replay window closed or minimized.", Fails(replayer));
    }

    [Fact]
    public void ReplayFillsAndReleasesSlots() {
        // The handle in each record is for this test process, whose id is passed as the parent.
        Process replayer = Replayer($"replay {Game(1920, 1080).Window} {Environment.ProcessId} 640 360 0");
        (int Slot, long Handle, int Width, int Height, int Count) first = ReplayFrame(replayer), second = ReplayFrame(replayer);
        // Releasing slot 0 lets the third frame reuse it, keeping the same handle, while the count
        // keeps rising to 3.
        Request(replayer, "release 0");
        (int Slot, long Handle, int Width, int Height, int Count) third = ReplayFrame(replayer);
        Assert.NotEqual(0, first.Handle);
        Assert.Equal((0, first.Handle, 640, 360, 1), first);
        Assert.Equal((1, second.Handle, 640, 360, 2), second);
        Assert.Equal((0, first.Handle, 640, 360, 3), third);
        replayer.StandardInput.Close();
        replayer.WaitForExit();
        Assert.Equal(0, replayer.ExitCode);
    }

    [Fact]
    public void ReplayScalesWithoutGStreamerAndFailsWhenSlotsOrGameRunOut() {
        (Process game, string window) = Game(1920, 1080);
        Process replayer = Replayer($"replay {window} {Environment.ProcessId} 640 360 1", WithoutGStreamer());
        // Three frames without any release fill slots 0 to 2, so the fourth request finds no free
        // slot.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { ReplayFrame(replayer).Slot, ReplayFrame(replayer).Slot, ReplayFrame(replayer).Slot });
        Request(replayer, "frame");
        Assert.Equal("No free replay slot.", Fails(replayer));

        replayer = Replayer($"replay {window} {Environment.ProcessId} 640 360 0");
        Assert.Equal(0, ReplayFrame(replayer).Slot);
        game.Kill();
        game.WaitForExit();
        Request(replayer, "frame");
        // Replay reports a closed window with a different message from broadcast.
        Assert.Equal("Replay window closed.", Fails(replayer));
    }
}
