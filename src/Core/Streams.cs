/*
 * Maps each StreamId to its mode 1 data-request frame, and any other value requests PCM message
 * 00.
 */
namespace BelbeVio.Core;

public static class Streams
{
    public static byte[] Request(StreamId s) => s switch
    {
        StreamId.PcmMain => Aldl.DataRequest(Aldl.Pcm, 0x01),
        StreamId.PcmAux => Aldl.DataRequest(Aldl.Pcm, 0x02),
        StreamId.Tcm => Aldl.DataRequest(Aldl.Tcm, 0x00),
        _ => Aldl.DataRequest(Aldl.Pcm, 0x00),
    };
}
