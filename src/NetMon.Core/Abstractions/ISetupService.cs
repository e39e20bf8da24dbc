using NetMon.Core.Common;

namespace NetMon.Core.Abstractions;

/// <summary>
/// First-launch onboarding. Until this returns true the GUI shows the "init
/// window" instead of the login/dashboard. Also reachable from Settings for reconfiguration.
/// </summary>
public interface ISetupService
{
    /// <summary>
    /// While this returns false the GUI shows the init window instead of login or the dashboard.
    /// </summary>
    Task<bool> IsSetupCompleteAsync(CancellationToken ct = default);
    /// <summary>
    /// Reports the current onboarding state, available both at first launch and when reconfiguring
    /// from Settings.
    /// </summary>
    Task<SetupState> GetStateAsync(CancellationToken ct = default);

    /// <summary>
    /// Applies the request. On failure returns the error and leaves setup incomplete.
    /// </summary>
    Task<Result> CompleteAsync(SetupRequest request, CancellationToken ct = default);
}
