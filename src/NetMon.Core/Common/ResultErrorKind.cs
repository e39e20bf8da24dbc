namespace NetMon.Core.Common;

/// <summary>
/// Coarse classification of a <see cref="Result"/> failure so adapters (the headless agents, the
/// WebSocket facade) can map it to their own transport's status code/frame without this
/// project referencing any API/web framework. Default <see cref="None"/> keeps every existing
/// non-classifying caller source-compatible: shared orchestration must stay
/// adapter-independent.
/// </summary>
public enum ResultErrorKind
{
    /// <summary>
    /// The default for non-classified results.
    /// </summary>
    None = 0,

    /// <summary>Caller supplied invalid input — maps to BadRequest/400.</summary>
    Validation,

    /// <summary>The resource doesn't exist — maps to NotFound/404.</summary>
    NotFound,

    /// <summary>Authenticated but not permitted — maps to Forbidden/403.</summary>
    Forbidden,

    /// <summary>The operation conflicts with current state — maps to Conflict/409.</summary>
    Conflict,

    /// <summary>A dependency (device, network, subprocess) failed — maps to 502/503.</summary>
    Unavailable,

    /// <summary>A required tool, setting or prior state is missing.</summary>
    PreconditionFailed,

    /// <summary>An unexpected server-side fault the caller cannot fix.</summary>
    Server
}
