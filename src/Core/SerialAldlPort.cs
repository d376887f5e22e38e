using System.IO.Ports;

namespace BelbeVio.Core;

/// <summary>Valódi ALDL interfész egy soros porton (8 adatbit, paritás nélkül, 1 stopbit).</summary>
public sealed class SerialAldlPort : IAldlPort
{
    private readonly SerialPort _port;

    public SerialAldlPort(string portName, int baud)
    {
        _port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One) { DtrEnable = true, RtsEnable = true };
        _port.Open();
    }

    public static string[] Available() => SerialPort.GetPortNames();

    public string Name => _port.PortName;
    public int BaudRate => _port.BaudRate;

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        _port.ReadTimeout = Math.Max(1, timeoutMs);
        try { return _port.Read(buffer, offset, count); }
        catch (TimeoutException) { return 0; }
    }

    public void DiscardInput() => _port.DiscardInBuffer();

    public void SetLines(bool dtr, bool rts)
    {
        _port.DtrEnable = dtr;
        _port.RtsEnable = rts;
    }

    public void Dispose() => _port.Dispose();
}
