using System;
using System.Threading.Tasks;
using System.Threading;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Local;
using DaldeVia.Core.Data.Remote;
using DaldeVia.Core.Data.Repository;

namespace DaldeVia.Core.UI;

/// <summary>
/// The app-root navigation decision, ported from the root of
/// <c>NavigationGraph.kt</c>'s <c>ApexNavHost</c>. The headline correctness requirement is that a
/// token-holding user NEVER sees the intro splash or an auth page — they go straight to
/// <c>Dashboard</c> — while a fresh install sees the intro first and only once.
/// </summary>
public sealed class RootViewModel : BaseViewModel
{
    private readonly TokenStore _tokenStore;
    private readonly PreferencesStore _prefs;
    private readonly AuthRepository _authRepo;
    private RootDestination? _destination;    // null == still deciding (Kotlin's StartupDecision.Loading)

    public RootViewModel(
        TokenStore? tokenStore = null,
        PreferencesStore? prefs = null,
        AuthRepository? authRepo = null)
    {
        // A null argument falls back to the process-wide ServiceLocator instance, so tests and the
        // app share the same stores unless one is passed in.
        _tokenStore = tokenStore ?? ServiceLocator.TokenStore;
        _prefs = prefs ?? ServiceLocator.PreferencesStore;
        _authRepo = authRepo ?? ServiceLocator.AuthRepository;
        // Subscribe before the startup decision starts, so a session loss raised while the
        // decision is still pending is not missed.
        ObserveSessionLoss();
        // Fire-and-forget: callers learn the decision only when Destination turns non-null, which
        // is why the tests poll for it.
        _ = DecideAsync();
    }

    /// <summary>null until the intro-seen flag and token have been read.</summary>
    public RootDestination? Destination
    {
        get => _destination;
        private set => SetProperty(ref _destination, value);
    }
    /// <summary>Bumped whenever a new authenticated session starts (login, signed-in
    /// launch, or foreground refresh) so DashboardPage can reload with fresh intent.</summary>
    private System.Guid _sessionId = System.Guid.NewGuid();

    public System.Guid SessionId
    {
        get => _sessionId;
        private set => SetProperty(ref _sessionId, value);
    }

    /// <summary>The persisted manual "Continue with email" choice; when set, the
    /// unauthenticated destination is the email auth screen.</summary>
    private string? _manualAccountEmail;

    private async Task DecideAsync()
    {
        // The token is read synchronously before any await. A stored token wins over every other
        // flag, so a signed-in user never passes through Intro or an auth page.
        var hasToken = _tokenStore.ReadToken() != null;
        // ConfigureAwait(true): the continuation must run on the UI thread
        // so Destination's PropertyChanged reaches the binding's dispatcher
        // affinity — same discipline as ActiveServersViewModel's awaits.
        _manualAccountEmail = await _prefs.ManualAccountEmailAsync().ConfigureAwait(true);
        var introSeen = await _prefs.HasSeenIntroAsync().ConfigureAwait(true);
        // Priority is token, then the saved manual email, then the intro flag. For example, no
        // token, no saved email and intro not seen gives Intro. The other unauthenticated cases
        // currently all give EmailAuth.
        Destination = hasToken
            ? RootDestination.Dashboard
            : _manualAccountEmail != null
                ? RootDestination.EmailAuth
                : (introSeen ? DefaultUnauthedDestination() : RootDestination.Intro);
    }

    private RootDestination UnauthedDestination() =>
        _manualAccountEmail != null ? RootDestination.EmailAuth : DefaultUnauthedDestination();

    /// <summary>
    /// This is always EmailAuth, so UnauthedDestination gives EmailAuth whether or not a manual
    /// email is saved.
    /// </summary>
    private static RootDestination DefaultUnauthedDestination() => RootDestination.EmailAuth;

    /// <summary>Observe via a method so we drop our subscription on dispose and
    /// RootViewModel is collectible.</summary>
    private void ObserveSessionLoss() => ServiceLocator.AccountEpochChanged += OnAccountEpochChanged;

    private async void OnAccountEpochChanged(int epoch)
    {
        // The epoch also fires for logout and for deletion of a stale already-missing token.
        // Only a missing bearer is a confirmed session loss that may dismiss Dashboard.
        if (_tokenStore.ReadToken() != null) ServiceLocator.NotificationPoller?.Start();
        if (Destination != RootDestination.Dashboard) return;
        if (_tokenStore.ReadToken() != null) return;
        // Re-read the persisted choice, because it may have changed since startup.
        _manualAccountEmail = await _prefs.ManualAccountEmailAsync().ConfigureAwait(true);
        Destination = UnauthedDestination();
    }

    /// <summary>
    /// On a SIGNED-IN startup, silently confirm the restored token is still valid.
    /// Confirmed-dead only on a 401 (other failures stay signed-in and are only logged); a
    /// confirmed-dead token routes back to login WITHOUT a BootstrapState.Error flash on the dashboard.
    /// </summary>
    public async Task ValidateSessionInBackgroundAsync()
    {
        // No-op off Dashboard, so a call that races with logout or sign-in does nothing.
        if (Destination != RootDestination.Dashboard) return;
        try
        {
            await ServiceLocator.BootstrapRepository.LoadAsync(force: false, probeSession: false)
                .ConfigureAwait(true);
        }
        catch (ApiUnauthorizedException)
        {
            // Deleting the token keeps the next launch from routing back to Dashboard with a dead
            // session.
            _tokenStore.DeleteToken();
            Destination = UnauthedDestination();
        }
        catch (Exception e)
        {
            ApexLog.W(nameof(RootViewModel), $"session validation inconclusive: {e.Message}");
        }
    }

    // When the window regains focus, drop the cached bootstrap and reload it with a
    // session probe, so the header target label isn't stale. A 401 routes back to login; any
    // other failure preserves the token and leaves the user in place.
    public async Task RefreshAfterForegroundAsync()
    {
        if (Destination != RootDestination.Dashboard) return;
        try
        {
            // Dropping the cache first makes the force: false load below go to the server instead
            // of returning cached cells.
            ServiceLocator.BootstrapRepository.InvalidateAll();
            await ServiceLocator.BootstrapRepository.LoadAsync(force: false, probeSession: true)
                .ConfigureAwait(true);
            // SessionId is bumped only after a successful reload. A failure keeps the old value,
            // so DashboardPage does not reload.
            SessionId = Guid.NewGuid();
        }
        catch (ApiUnauthorizedException)
        {
            _tokenStore.DeleteToken();
            Destination = UnauthedDestination();
        }
        catch (Exception e)
        {
            ApexLog.W(nameof(RootViewModel), $"foreground refresh inconclusive: {e.Message}");
        }
    }

    public async Task FinishIntroAsync()
    {
        await _prefs.SetHasSeenIntroAsync(true).ConfigureAwait(true);
        // The flag is persisted first, so a restart skips Intro. If the write throws, Destination
        // stays on Intro.
        Destination = DefaultUnauthedDestination();
    }

    public void GoToEmailAuth()
    {
        // This only acts from Intro; calls from any other page are ignored.
        if (Destination is RootDestination.Intro)
            Destination = RootDestination.EmailAuth;
    }

    /// <summary>Routes into the headless Google sign-in detector. Called from EmailAuthPage's Google button.</summary>
    public void GoToGoogleAuth()
    {
        // This only acts from EmailAuth; calls from any other page are ignored.
        if (Destination == RootDestination.EmailAuth) Destination = RootDestination.GoogleAutoSignIn;
    }

    /// <summary>Whether the desktop Google OAuth client is configured.</summary>
    public static bool IsGoogleSignInAvailable => ServiceLocator.GoogleOAuth != null;

    /// <summary>Runs the Google browser sign-in flow and exchanges the resulting id_token with the server.
    /// A cancel/failure stays on the normal email auth screen and can be retried or replaced by typing an
    /// address.</summary>
    public async Task<string?> SignInWithGoogleAsync(CancellationToken ct = default)
    {
        var oauth = ServiceLocator.GoogleOAuth;
        if (oauth == null)
        {
            ApexLog.W(nameof(RootViewModel), "Google sign-in requested but no Windows OAuth client is configured");
            return "Google sign-in isn't available in this build.";
        }
        try
        {
            ApexLog.D(nameof(RootViewModel), "Google sign-in: starting browser flow");
            var idToken = await oauth.SignInAsync(ct).ConfigureAwait(true);
            // A null id_token means the user cancelled. It returns null, meaning no message, while
            // real failures below return a message.
            if (idToken == null)
            {
                ApexLog.D(nameof(RootViewModel), "Google sign-in: cancelled by the user");
                Destination = RootDestination.EmailAuth;
                return null;
            }
            ApexLog.D(nameof(RootViewModel), "Google sign-in: exchanging id_token for an app session");
            await _authRepo.GoogleSignInAsync(idToken).ConfigureAwait(true);
            ApexLog.D(nameof(RootViewModel), "Google sign-in: succeeded");
            await DidAuthenticateAsync().ConfigureAwait(true);
            return null;
        }
        catch (Exception e)
        {
            // Every failure lands back on the email auth screen with a plain message, so the
            // email path stays available. Nothing strands the user here.
            ApexLog.E(nameof(RootViewModel), "Google sign-in failed", e);
            Destination = RootDestination.EmailAuth;
            return "Google sign-in didn't complete. Please try again, or use your email address.";
        }
    }

    public async Task DidAuthenticateAsync()
    {
        // Clearing the manual choice means later sign-outs use the default unauthenticated
        // destination.
        await _prefs.SetManualAccountEmailAsync(null).ConfigureAwait(true);
        _manualAccountEmail = null;
        SessionId = Guid.NewGuid();
        Destination = RootDestination.Dashboard;
        ServiceLocator.NotificationPoller?.Start();
    }

    /// <summary>Persists that an email+OTP login was chosen so login remains email-OTP driven.</summary>
    public async Task DidAuthenticateWithEmailAsync(string email)
    {
        await _prefs.SetManualAccountEmailAsync(email).ConfigureAwait(true);
        _manualAccountEmail = email;
        SessionId = Guid.NewGuid();
        Destination = RootDestination.Dashboard;
        ServiceLocator.NotificationPoller?.Start();
    }

    public void Logout()
    {
        // Navigation happens at once. The token is deleted later, after the server call, so
        // ReadToken can still return it for a while.
        Destination = UnauthedDestination();
        _ = UnregisterPushThenClearTokenAsync();
    }

    // The server-side logout needs a session, so it must run before the token is deleted.
    private async Task UnregisterPushThenClearTokenAsync()
    {
        // The poller is stopped before the logout request, so it makes no further calls with a
        // session that is being ended.
        ServiceLocator.NotificationPoller?.Stop();
        // ConfigureAwait(false) is used because the continuation only deletes the token and sets
        // no bound property.
        try { await ServiceLocator.Api.LogoutAsync().ConfigureAwait(false); }
        catch (Exception e)
        {
            // The server-side session may linger a little, but local sign-out still wins.
            ApexLog.W("Root", $"server-side logout failed (token cleared locally anyway): {e.Message}");
        }
        _tokenStore.DeleteToken();
    }

    public override void Dispose()
    {
        // The event is static, so without this unsubscribe it would keep this view model alive for
        // the life of the process.
        ServiceLocator.AccountEpochChanged -= OnAccountEpochChanged;
        base.Dispose();
    }
}
