/*
 * Tests for ProcessManager that start the nodepass-cli core as a master, then check start and stop
 * event counts, IsRunning and the logged lines. Each test wraps one manager in Core, which counts
 * the events and queues every output line. Ports come from FreePort, or from a listener the test
 * keeps open so that the core cannot bind and exits by itself.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace NodePass.Tests;

/// <summary>
/// Drives ProcessManager as MainWindow does, against the stand-in core built beside the tests.
/// </summary>
public class ProcessManagerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private sealed class Core
    {
        public readonly ProcessManager Manager;
        public readonly ConcurrentQueue<string> Output = new();
        public int Started;
        public int Stopped;

        public Core(int port, string executableName = "nodepass-cli.exe")
        {
            Manager = new ProcessManager(executableName, $"\"master://0.0.0.0:{port}?log=info\"");
            // Interlocked keeps the counts exact if the events are raised on other threads.
            Manager.ProcessStarted += (_, _) => Interlocked.Increment(ref Started);
            Manager.ProcessStopped += (_, _) => Interlocked.Increment(ref Stopped);
            Manager.OutputReceived += (_, line) => Output.Enqueue(line);
        }

        public bool Logged(string marker) => Output.Any(line => line.Contains(marker));

        /// <summary>
        /// Waits for ProcessStopped, then gives a second one time to arrive before counting.
        /// </summary>
        public void AssertStoppedOnce()
        {
            Assert.True(SpinWait.SpinUntil(() => Stopped > 0, Timeout));
            Thread.Sleep(300);
            Assert.Equal(1, Stopped);
            Assert.False(Manager.IsRunning);
        }
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port, which is released again before the core binds it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task StartLogsAddressAndKey_StopRaisesStoppedOnce()
    {
        var core = new Core(FreePort());

        Assert.True(core.Manager.Start());
        Assert.Equal(1, core.Started);
        Assert.True(core.Manager.IsRunning);
        // Either key line passes, because a master.key left in the working directory makes the
        // core load its key instead of creating one.
        Assert.True(SpinWait.SpinUntil(() => core.Logged("Master started: ")
            && (core.Logged("API Key created: ") || core.Logged("API Key loaded: ")), Timeout));

        await core.Manager.Stop();

        core.AssertStoppedOnce();
    }

    [Fact]
    public async Task SecondStartWhileRunning_ReturnsTrueWithoutSecondStartedEvent()
    {
        var core = new Core(FreePort());
        core.Manager.Start();

        // A second Start while running still returns true, and Started stays at 1.
        Assert.True(core.Manager.Start());
        Assert.Equal(1, core.Started);

        await core.Manager.Stop();
    }

    [Fact]
    public void CoreExitingByItself_RaisesStoppedOnce()
    {
        var held = new TcpListener(IPAddress.Any, 0);
        held.Start();
        try
        {
            var core = new Core(((IPEndPoint)held.LocalEndpoint).Port);
            core.Manager.Start();

            core.AssertStoppedOnce();
        }
        finally
        {
            held.Stop();
        }
    }

    [Fact]
    public void StartWithoutExecutable_ThrowsNamingIt()
    {
        var core = new Core(FreePort(), "missing-core.exe");

        // Assert.Throws matches the exact type Exception, not a subclass.
        var ex = Assert.Throws<Exception>(() => core.Manager.Start());

        Assert.Contains("missing-core.exe", ex.Message);
        Assert.Equal(0, core.Started);
    }
}
