namespace BelbeVio.State;

/// <summary>A járműkapcsolat állapota.</summary>
public enum LinkState { Offline, Connecting, Online, Demo }

/// <summary>Az állapotsor üzenetének fajtája.</summary>
public enum StatusKind { Info, Good, Warn, Bad }
