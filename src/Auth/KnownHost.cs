using System;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Pinned host key of a peer we proved ourselves against. Record semantics
/// on purpose: Trust/RecordAfterProof update the entry with one `with`
/// assignment instead of mutating fields one by one.
/// </summary>
public sealed record KnownHost(byte[] HostKey, DateTime FirstSeen, DateTime LastSeen, bool TrustedByUser);
