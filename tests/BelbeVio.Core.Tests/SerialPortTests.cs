using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.CompilerServices;
using BelbeVio.Core;

namespace BelbeVio.Core.Tests;

public class SerialPortTests
{
    /// <summary>
    /// A pseudo-terminal whose far end echoes every byte (socat … EXEC:cat) stands in for an echoing
    /// ALDL cable. .ci/run starts it and exports ALDL_ECHO_PTY/ALDL_ECHO_PID; otherwise the test starts
    /// socat itself. Either way socat is stopped at the end.
    /// </summary>
    [Fact]
    public void SerialAldlPort_mode0_through_an_echoing_pty()
    {
        var path = Environment.GetEnvironmentVariable("ALDL_ECHO_PTY");
        Process? socat = null;
        if (string.IsNullOrEmpty(path))
        {
            path = Path.Combine(Path.GetTempPath(), $"aldl-echo-pty-test-{Environment.ProcessId}");
            socat = Process.Start(new ProcessStartInfo("socat", $"PTY,link={path},raw,echo=0 EXEC:cat") { UseShellExecute = false })!;
        }
        else if (int.TryParse(Environment.GetEnvironmentVariable("ALDL_ECHO_PID"), out var pid))
        {
            socat = Process.GetProcessById(pid);
        }
        try
        {
            for (int i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
            var bus = new AldlBus(OpenOnPty(path), echoingInterface: true);
            using var port = bus.Port;
            var log = new List<CommEntry>();
            bus.Log += log.Add;
            Assert.Equal(8192, port.BaudRate);
            // Only the echo comes back: the mode-00 rule returns that single valid frame.
            Assert.Equal(Aldl.ReturnToNormal(0xF4), bus.Transact(Aldl.ReturnToNormal(0xF4)));
            Assert.Contains(log, e => e.Kind == CommKind.Echo);
        }
        finally
        {
            if (socat is { HasExited: false }) { socat.Kill(); socat.WaitForExit(2000); }
            socat?.Dispose();
            File.Delete(path); // a killed socat leaves its link behind
        }
    }

    /// <summary>
    /// SerialAldlPort's constructor raises DTR and RTS, which a pty refuses (IOException "Inappropriate
    /// ioctl for device"), so the port is built around a SerialPort with the constructor's settings
    /// (8192 baud, 8N1) and the lines left alone.
    /// </summary>
    private static SerialAldlPort OpenOnPty(string path)
    {
        var serial = new SerialPort(path, 8192, Parity.None, 8, StopBits.One);
        serial.Open();
        var port = (SerialAldlPort)RuntimeHelpers.GetUninitializedObject(typeof(SerialAldlPort));
        typeof(SerialAldlPort).GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(port, serial);
        return port;
    }
}
