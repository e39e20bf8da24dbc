using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Common;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Common machinery for the operational pages: off-thread loading,
/// scoped service access - every repository in this app is scoped, and an
/// interactive circuit has no HTTP request scope of its own - a
/// leaving-the-page signal that stops a load from reporting into a page no
/// one is watching, guarded refresh callbacks, and one way of showing an
/// error.
///
/// <para>
/// Every page here loads through <see cref="InScopeAsync{T}"/> rather than
/// injecting a repository, which would resolve once for the whole circuit.
/// </para>
/// </summary>
public abstract class NetMonPage : ComponentBase, IDisposable
{
    private readonly CancellationTokenSource _leaving = new();
    private bool _disposed;
    private ILogger? _logger;

    [Inject]
    protected IServiceScopeFactory ScopeFactory { get; set; } = default!;

    [Inject]
    protected ToastService Toast { get; set; } = default!;

    [Inject]
    protected NavigationManager Navigation { get; set; } = default!;

    [Inject]
    protected ILoggerFactory Loggers { get; set; } = default!;

    protected bool Loading { get; set; } = true;

    /// <summary>Cancelled when the page is left; a long load stops on it.</summary>
    protected CancellationToken Leaving => _leaving.Token;

    /// <summary>
    /// Created on first use with the concrete page type as category, so log entries name the
    /// derived page.
    /// </summary>
    private ILogger Logger => _logger ??= Loggers.CreateLogger(GetType());

    /// <summary>The last load that failed, for the page to show as itself.</summary>
    protected string? LoadError { get; private set; }

    /// <summary>
    /// Runs <paramref name="work"/> in its own service scope and disposes
    /// the scope afterwards. The scope's services stay usable for
    /// everything <paramref name="work"/> awaits, and nothing it resolved
    /// leaks past the call.
    /// </summary>
    protected async Task InScopeAsync(Func<IServiceProvider, CancellationToken, Task> work)
    {
        await using var scope = ScopeFactory.CreateAsyncScope();
        // Every call passes the same Leaving token, so work stops when the page is left.
        await work(scope.ServiceProvider, Leaving);
    }

    protected async Task<T> InScopeAsync<T>(Func<IServiceProvider, CancellationToken, Task<T>> work)
    {
        await using var scope = ScopeFactory.CreateAsyncScope();
        return await work(scope.ServiceProvider, Leaving);
    }

    /// <summary>
    /// Loads the page off-thread: shows the spinner, loads inside a scope,
    /// then renders. A load that fails says so as the page itself, and with
    /// <paramref name="throwOnError"/> also throws to the caller.
    /// </summary>
    protected async Task LoadAsync(Func<IServiceProvider, CancellationToken, Task> load, bool showSpinner = true,
        bool throwOnError = false)
    {
        if (showSpinner)
        {
            Loading = true;
            LoadError = null;
            // Render the spinner before the load starts, otherwise it would not show until the
            // load had finished.
            await InvokeAsync(StateHasChanged);
        }

        try
        {
            await InScopeAsync(load);
            LoadError = null;
        }
        catch (OperationCanceledException) when (_leaving.IsCancellationRequested)
        {
            // The operator left the page; there is nothing to render into
            // and nothing left to report to.
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Loading {Page} failed.", GetType().Name);
            LoadError = ex.Message;
            if (throwOnError)
            {
                throw;
            }
        }
        finally
        {
            // Loading is cleared on every path, including the early returns above.
            Loading = false;
        }

        // No render once the page has been left, since the disposed component would throw.
        if (!_leaving.IsCancellationRequested)
        {
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Runs an action inside a fresh scope, toasting the outcome. Returns
    /// whether it succeeded so the caller can refresh what it showed.
    /// </summary>
    protected async Task<bool> ActAsync(
        Func<IServiceProvider, CancellationToken, Task<Result>> action,
        string successMessage)
    {
        try
        {
            var result = await InScopeAsync(action);
            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The action could not be completed.");
                return false;
            }

            // An empty success message lets the caller act without a toast.
            if (successMessage.Length > 0)
            {
                Toast.Success(successMessage);
            }

            return true;
        }
        catch (OperationCanceledException) when (_leaving.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "An action on {Page} failed.", GetType().Name);
            Toast.Error(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Asks for a render from outside the circuit's own sync context, and
    /// says nothing when the page has already gone.
    /// <para>
    /// A timer or an inventory callback can fire after the operator has
    /// left and the component been disposed; InvokeAsync on a disposed
    /// component throws ObjectDisposedException, and off a thread-pool
    /// thread that is an unhandled exception in a running service.
    /// </para>
    /// </summary>
    protected void RequestRender()
    {
        if (_leaving.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // The returned task is not awaited, so a failure raised inside it would not reach the
            // catch below.
            InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException)
        {
            // Closed between the check and the call; harmless.
        }
    }

    /// <summary>
    /// A periodic refresh that does nothing once the page has been left,
    /// and whose failures are logged rather than thrown on a timer thread.
    /// </summary>
    protected System.Threading.Timer CreateRefreshTimer(Func<Task> tick, TimeSpan interval)
        => new(_ => _ = SafeTickAsync(tick), null, interval, interval);

    private async Task SafeTickAsync(Func<Task> tick)
    {
        if (_leaving.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await tick();
        }
        catch (OperationCanceledException)
        {
            // The page is going; the tick was part of that.
        }
        catch (ObjectDisposedException)
        {
            // Disposed while the tick was in flight; harmless.
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "A background refresh on {Page} failed.", GetType().Name);
        }
    }

    //
    // IDisposable.
    //

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// What a derived page overrides instead of the interface itself: the
    /// guard makes a repeated call a no-op, and the leaving signal is
    /// cancelled before its source is disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Only disposing with disposing true does work; a finalizer call would find the token
        // source already collected.
        if (_disposed || !disposing)
        {
            return;
        }

        _disposed = true;

        if (!_leaving.IsCancellationRequested)
        {
            // Cancel first so loads and ticks in flight see the leaving signal; disposing without
            // it would leave them waiting on a token that never fires.
            _leaving.Cancel();
        }

        _leaving.Dispose();
    }
}
