using DaldeVia.Core.Core;
using DaldeVia.Core.UI;

namespace DaldeVia.Core.Tests;

/// <summary>The sign-in jobs as the app joins them: RootViewModel routing, email + code, Google, sign-out.</summary>
public class SignInTests
{
    /// <summary>Signs in through EmailAuthViewModel and hands the verified address to the root, as EmailAuthPage does.</summary>
    internal static async Task<RootViewModel> SignInWithEmailAsync(string email)
    {
        _ = TestHost.Server;
        var root = new RootViewModel();
        // Wait for the constructor's fire-and-forget startup decision.
        await TestHost.Until(() => root.Destination != null);
        using var vm = new EmailAuthViewModel();
        // The handler is fire-and-forget like the page's handler, so Dashboard is awaited by
        // polling below.
        vm.Verified += token => _ = root.DidAuthenticateWithEmailAsync(vm.Email.Trim());
        vm.Email = email;
        await vm.OnPrimaryAsync();
        vm.Code = TestHost.LastMailed(email);
        await vm.OnPrimaryAsync();
        await TestHost.Until(() => root.Destination == RootDestination.Dashboard);
        return root;
    }

    [Fact]
    public async Task Fresh_start_shows_the_intro_once_then_email_sign_in()
    {
        _ = TestHost.Server;
        // Core singletons and files are shared across tests, so reset every flag this routing
        // reads.
        ServiceLocator.TokenStore.DeleteToken();
        await ServiceLocator.PreferencesStore.SetHasSeenIntroAsync(false);
        await ServiceLocator.PreferencesStore.SetManualAccountEmailAsync(null);

        using var root = new RootViewModel();
        await TestHost.Until(() => root.Destination != null);
        Assert.Equal(RootDestination.Intro, root.Destination);

        await root.FinishIntroAsync();
        Assert.Equal(RootDestination.EmailAuth, root.Destination);
        using var restarted = new RootViewModel();
        await TestHost.Until(() => restarted.Destination != null);
        Assert.Equal(RootDestination.EmailAuth, restarted.Destination);
    }

    [Fact]
    public async Task Email_code_sign_in_stores_the_token_and_remembers_the_address()
    {
        // The trailing space and mixed case check that the saved address is trimmed but keeps its
        // case, while the server's profile is lowercased.
        using var root = await SignInWithEmailAsync("Ana.Email@Example.com ");

        Assert.NotNull(ServiceLocator.TokenStore.ReadToken());
        Assert.Equal("Ana.Email@Example.com", await ServiceLocator.PreferencesStore.ManualAccountEmailAsync());
        var profile = await ServiceLocator.Api.GetProfileAsync();
        Assert.Equal("ana.email@example.com", profile.Email);
    }

    [Fact]
    public async Task A_wrong_code_shows_the_servers_message_and_stays_on_the_code_step()
    {
        _ = TestHost.Server;
        using var vm = new EmailAuthViewModel();
        var verified = false;
        vm.Verified += _ => verified = true;
        vm.Email = "wrong.code@example.com";
        await vm.OnPrimaryAsync();
        Assert.Equal(EmailAuthStep.Code, vm.Step);

        var real = TestHost.LastMailed("wrong.code@example.com");
        // Pick a code that is certain to differ from the real one.
        vm.Code = real == "000000" ? "111111" : "000000";
        await vm.OnPrimaryAsync();

        Assert.False(verified);
        Assert.Equal(EmailAuthStep.Code, vm.Step);
        Assert.Contains("not valid", vm.Error);
    }

    [Fact]
    public async Task An_invalid_address_is_refused_on_the_email_step()
    {
        _ = TestHost.Server;
        using var vm = new EmailAuthViewModel();
        vm.Email = "no-at-sign";
        await vm.OnPrimaryAsync();
        Assert.Equal(EmailAuthStep.Email, vm.Step);
        Assert.Equal("Please enter a valid email address.", vm.Error);
    }

    [Fact]
    public async Task Restart_with_a_token_goes_to_the_dashboard_and_a_revoked_token_back_to_sign_in()
    {
        (await SignInWithEmailAsync("restart@example.com")).Dispose();

        using var restarted = new RootViewModel();
        await TestHost.Until(() => restarted.Destination != null);
        Assert.Equal(RootDestination.Dashboard, restarted.Destination);

        // Removing the session on the server makes the restored token answer 401, which simulates
        // revocation.
        lock (TestHost.Server.Store) TestHost.Server.Store.Sessions.Remove(ServiceLocator.TokenStore.ReadToken()!);
        await restarted.ValidateSessionInBackgroundAsync();

        Assert.Equal(RootDestination.EmailAuth, restarted.Destination);
        Assert.Null(ServiceLocator.TokenStore.ReadToken());
    }

    [Fact]
    public async Task Logout_clears_the_token_on_the_server_and_here()
    {
        using var root = await SignInWithEmailAsync("logout@example.com");
        var token = ServiceLocator.TokenStore.ReadToken()!;

        root.Logout();

        Assert.Equal(RootDestination.EmailAuth, root.Destination);
        // The token is deleted only after the server logout finishes in the background, so wait
        // for it.
        await TestHost.Until(() => ServiceLocator.TokenStore.ReadToken() == null);
        lock (TestHost.Server.Store) Assert.False(TestHost.Server.Store.Sessions.ContainsKey(token));
    }

    [Fact]
    public async Task Google_sign_in_runs_the_browser_flow_and_reaches_the_dashboard()
    {
        _ = TestHost.Server;
        ServiceLocator.TokenStore.DeleteToken();
        using var root = new RootViewModel();
        await TestHost.Until(() => root.Destination != null);
        // This only takes effect if the decision landed on EmailAuth; SignInWithGoogleAsync below
        // does not check the destination.
        root.GoToGoogleAuth();
        // The test follows the authorize URL in place of the user's browser.
        using var browser = new HttpClient();
        ServiceLocator.GoogleOAuth!.OpenBrowser = url => _ = browser.GetAsync(url);

        var message = await root.SignInWithGoogleAsync();

        Assert.Null(message);
        Assert.Equal(RootDestination.Dashboard, root.Destination);
        Assert.Equal("google", (await ServiceLocator.Api.GetProfileAsync()).AuthProvider);
    }
}
