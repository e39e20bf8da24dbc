using System.Collections.Generic;

namespace NetMon.Web.Api;

/// <summary>Outcome of a settings update — counts updated keys and signals if a restart is pending.</summary>
public sealed record SettingsUpdateResponse(
    int Updated,
    bool RestartRequired,
    IReadOnlyList<string> RestartKeys);
