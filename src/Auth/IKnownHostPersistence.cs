using System.Collections.Generic;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Storage behind <see cref="KnownHostStore"/>. <see cref="LoadFailed"/> tells the
/// store that the last <see cref="Load"/> could not read the record.
/// </summary>
public interface IKnownHostPersistence
{
    IReadOnlyDictionary<string, KnownHost> Load();

    void Save(IReadOnlyDictionary<string, KnownHost> all);

    /// <summary>
    /// Defaults to false. A persistence that never overrides it always reads as loaded.
    /// </summary>
    bool LoadFailed => false;
}
