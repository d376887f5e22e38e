using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BelbeVio.Core;

/// <summary>Egy ALDL busz kérdező rétege: kérés küldése, visszhang kezelése, válasz-keret kiolvasása.</summary>
public sealed class AldlBus
{
    private readonly IAldlPort _port;
    private readonly byte[] _buf = new byte[512];

    public AldlBus(IAldlPort port, bool echoingInterface)
    {
        _port = port;
        EchoingInterface = echoingInterface;
    }

    public IAldlPort Port => _port;

    /// <summary>Az interfész visszhangos-e. Ha igen: Transact eldobja a kérés visszhangját.</summary>
    public bool EchoingInterface { get; }

    public event Action<CommEntry>? Log;

    private void Emit(CommKind kind, string text) => Log?.Invoke(new CommEntry(DateTime.Now, kind, text));

    /// <summary>Kérés küldése és az érvényes válasz-keret kivárása; null, ha nem jött érvényes válasz.</summary>
    public byte[]? Transact(byte[] request, int timeoutMs = 600)
    {
        // Stale bytes from an earlier exchange are cleared first, so they cannot be taken for the
        // echo or the reply.
        DrainLine();
        _port.Write(request);
        Emit(CommKind.Tx, Aldl.Hex(request));

        var rx = new List<byte>(128);
        var sw = Stopwatch.StartNew();
        long lastByteMs = 0;
        bool decided = false;
        int skip = 0; // ennyi bájtot hagyunk ki a puffer elejéről (a visszhang)

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // Short reads let the loop check the overall timeout and the 60 ms quiet time about
            // every 15 ms.
            int n = _port.Read(_buf, 0, _buf.Length, timeoutMs: 15);
            if (n > 0)
            {
                for (int i = 0; i < n; i++) rx.Add(_buf[i]);
                lastByteMs = sw.ElapsedMilliseconds;
            }

            // The echo decision is made once, either when as many bytes as the request have
            // arrived or when some bytes came and then the line stayed quiet for 60 ms.
            if (!decided)
            {
                // Eldöntjük, hogy itt most visszhang van-e: ha a puffer eleje egyezik a küldött
                // kérésünkkel, akkor ez a visszhang.
                if (rx.Count >= request.Length || (rx.Count > 0 && sw.ElapsedMilliseconds - lastByteMs >= 60))
                {
                    decided = true;
                    // If fewer bytes arrived than the request has, this comparison is false.
                    bool isEcho = rx.Take(request.Length).SequenceEqual(request);
                    if (EchoingInterface && isEcho)
                    {
                        // The echo bytes stay in rx; only the search start moves past them.
                        skip = request.Length;
                        Emit(CommKind.Echo, Aldl.Hex(request));
                    }
                    else if (EchoingInterface)
                    {
                        Emit(CommKind.Info, L.T("Nem jött visszhang – lehet, hogy a kábel nem visszhangos (Kapcsolat oldal)."));
                    }
                    else if (isEcho && request[2] != 0x00)
                    {
                        // nem visszhangosra állított interfész mégis visszaadta a kérést
                        skip = request.Length;
                        Emit(CommKind.Echo, Aldl.Hex(request) + L.T("  (váratlan visszhang – állítsd az interfészt visszhangosra)"));
                    }
                }
            }

            if (decided)
            {
                // Extraction is retried on every pass, so a reply that arrives in pieces is picked
                // up once it is complete.
                var answer = TryExtract(rx, skip, request, sw.ElapsedMilliseconds - lastByteMs);
                if (answer != null)
                {
                    Emit(CommKind.Rx, Aldl.Hex(answer));
                    return answer;
                }
            }
        }

        // Időtúllépés. Különleges eset: 00 módú kérésnél csak egyetlen érvényes keret jött,
        // amelyet visszhangnak vettünk – ezt adjuk vissza válaszként.
        if (request[2] == 0x00 && skip > 0 && rx.Count == skip && Aldl.IsValid(rx.ToArray()))
        {
            Emit(CommKind.Info, L.T("Csak egy keret jött – a kábel valószínűleg nem visszhangos."));
            Emit(CommKind.Rx, Aldl.Hex(rx.ToArray()));
            return rx.ToArray();
        }

        // Bytes beyond the skipped echo mean something arrived but no valid frame was found in it.
        if (rx.Count > skip)
            Emit(CommKind.Error, L.T("Érvénytelen válasz: ") + Aldl.Hex(rx.Skip(skip).ToArray()));
        else
            Emit(CommKind.Error, L.T("Nincs válasz (időtúllépés)"));
        return null;
    }

    /// <summary>
    /// Returns the first frame that starts with the request's first byte, has a length matching its
    /// second byte, the same mode byte at index 2 and a valid checksum, and does not equal a non-00
    /// request.
    /// </summary>
    private static byte[]? TryExtract(List<byte> rx, int skip, byte[] request, long quietMs)
    {
bool IsEcho(byte[] f) => request[2] != 0x00 && f.AsSpan().SequenceEqual(request);

        // A SAJÁT kérésünket (ha nem 00 módú) sose fogadjuk el válaszként.
        int i = rx.IndexOf(request[0], skip);
        while (i >= 0 && rx.Count - i >= 2)
        {
            var len = Aldl.FrameLength(rx[i + 1]);
            // A null length fails this test; too few buffered bytes means waiting for a later
            // pass.
            if (len is <= 260 && rx.Count - i >= len)
            {
                var f = rx.GetRange(i, len!.Value).ToArray();
                if (f.Length >= 4 && f[2] == request[2] && Aldl.IsValid(f) && !IsEcho(f)) return f;
            }
            // Moving on by one byte means a false start byte cannot hide a real frame further on.
            i = rx.IndexOf(request[0], i + 1);
        }

        // Ha már 60 ms óta nem jön bájt, a puffer teljes tartalmát egy keretként próbáljuk.
        if (quietMs >= 60 && rx.Count - skip >= 3)
        {
            var f = rx.GetRange(skip, rx.Count - skip).ToArray();
            if (f.Length >= 4 && f[0] == request[0] && f[2] == request[2]
                && Aldl.FrameLength(f[1]) == f.Length && Aldl.IsValid(f) && !IsEcho(f))
                return f;
        }
        return null;
    }

/// <summary>
/// Reads until no byte arrives within 4 ms, or for 60 ms at most, to catch bytes still in transit.
/// </summary>
private void DrainLine()
    {
        _port.DiscardInput();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 60 && _port.Read(_buf, 0, _buf.Length, timeoutMs: 4) > 0)
        { }
    }

    /// <summary>Keret küldése; a válaszra legfeljebb 300 ms-ig vár, de nem adja vissza.</summary>
    public void Send(byte[] frame) => Transact(frame, timeoutMs: 300);

    /// <summary>
    /// Hardveres önteszt: beállítja a vezérlővonalakat, elküld 256 bájtot, és csak akkor tekinti
    /// sikeresnek, ha mindegyik bájt változatlanul visszajött.
    /// </summary>
    public bool LoopbackTest(bool dtr, bool rts)
    {
        // Loopback passes only if all 256 values 0 to 255 return in order within 800 ms; a short
        // or over-long reception fails.
        _port.SetLines(dtr, rts);
        Thread.Sleep(50); // hogy a modul felálljon
        _port.DiscardInput();

        var probe = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        _port.Write(probe);

        var rx = new List<byte>(256);
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 800 && rx.Count < probe.Length)
        {
            int n = _port.Read(_buf, 0, _buf.Length, timeoutMs: 20);
            for (int i = 0; i < n; i++) rx.Add(_buf[i]);
        }

        // The lines are set back to DTR and RTS high whatever was tested and whatever the result.
        _port.SetLines(dtr: true, rts: true); // vezérlővonalak visszaállítása alapértelmezettre
        return rx.SequenceEqual(probe);
    }
}
