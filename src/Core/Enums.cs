namespace BelbeVio.Core;

/// <summary>Az adatfolyamok; a FrameSet 0..3 között indexel velük.</summary>
public enum StreamId { PcmMain, PcmAux, Tcm, Dtc }

/// <summary>A PID-ek csoportjai.</summary>
public enum PidGroup { Engine, Sensors, Injection, Transmission, Info }

/// <summary>Az érték kijelzési formája; U8 az alapértelmezett.</summary>
public enum PidFormat { U8, U16, Raw, Ratio, Duration }

/// <summary>A kommunikációs napló bejegyzéseinek fajtái.</summary>
public enum CommKind { Tx, Rx, Echo, Info, Error }
