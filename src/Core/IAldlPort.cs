namespace BelbeVio.Core;

/// <summary>Egy ALDL vonal: valódi soros port vagy a szimulált PCM.</summary>
public interface IAldlPort : IDisposable
{
    string Name { get; }
    int BaudRate { get; }
    void Write(byte[] data);

    /// <summary>Legfeljebb count bájt; 0, ha timeoutMs alatt semmi sem jött.</summary>
    int Read(byte[] buffer, int offset, int count, int timeoutMs);

    void DiscardInput();
    void SetLines(bool dtr, bool rts);
}
