/*
 * Tests how DashboardViewModel handles launch auto-connect, default-protocol choice and personal
 * configs, working against the shared test server through ServiceLocator and TestHost. Each test
 * signs in with its own email so accounts in the shared server store do not collide. Work that may
 * finish after LoadAsync returns is awaited by polling with TestHost.Until. Where nothing should
 * happen, a fixed 300 ms delay gives it a chance to happen before the assertion.
 */
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Domain;
using DaldeVia.Core.UI;

namespace DaldeVia.Core.Tests;

/// <summary>The dashboard's launch behaviour (auto-connect, default protocol) and My configs.</summary>
public class DashboardTests
{
    /// <summary>
    /// Settings are written after sign-in, so a dashboard created afterwards reads them during
    /// LoadAsync.
    /// </summary>
    private static async Task SignInWithSettingsAsync(string email, bool autoConnect, string defaultProtocol = "auto")
    {
        (await SignInTests.SignInWithEmailAsync(email)).Dispose();
        await ServiceLocator.SettingsRepository.UpdateAsync(new AppSettings { AutoConnectEnabled = autoConnect, DefaultProtocol = defaultProtocol });
    }

    [Fact]
    public async Task Auto_connect_on_launch_returns_to_the_last_server_and_protocol()
    {
        await SignInWithSettingsAsync("auto.on@example.com", autoConnect: true);
        await ServiceLocator.PreferencesStore.SetLastConnectionAsync(3, "shadowsocks");
        // This is a static flag, so it stands for "the app has just launched" across every
        // dashboard that follows.
        DashboardViewModel.AutoConnectPending = true; // a new launch
        using var vm = new DashboardViewModel();

        await vm.LoadAsync(force: true);
        // The test polls instead of asserting at once, leaving room for the connection to complete
        // after LoadAsync.
        await TestHost.Until(() => vm.IsConnected);

        Assert.Equal((3, "shadowsocks"), (vm.SelectedServer!.Id, vm.SelectedProtocol));
        await vm.DisconnectAsync();

        using var again = new DashboardViewModel();   // a later dashboard of the same launch
        await again.LoadAsync(force: true);
        // A dashboard created later in the same launch must not connect again. There is no event
        // for something that never happens, so the test waits a fixed time and then checks.
        await Task.Delay(300);
        Assert.False(again.IsConnected);
    }

    [Fact]
    public async Task Auto_connect_off_stays_disconnected()
    {
        await SignInWithSettingsAsync("auto.off@example.com", autoConnect: false);
        await ServiceLocator.PreferencesStore.SetLastConnectionAsync(3, "shadowsocks");
        DashboardViewModel.AutoConnectPending = true;
        using var vm = new DashboardViewModel();

        await vm.LoadAsync(force: true);
        await Task.Delay(300);

        Assert.Equal(ConnectionState.DisconnectedState, vm.ConnectionState);
        // With auto-connect off, the selection stays on the first server (id 1) and not on the
        // last-used server 3.
        Assert.Equal(1, vm.SelectedServer!.Id);
    }

    [Theory]
    [InlineData("hysteria2", "hysteria2")]   // offered by the first server
    [InlineData("auto", "wireguard")]        // no preference: the server's first protocol
    public async Task The_default_protocol_is_picked_when_the_server_offers_it(string defaultProtocol, string expected)
    {
        // The email depends on the case, so each InlineData row gets its own account and settings.
        await SignInWithSettingsAsync($"default.{defaultProtocol}@example.com", autoConnect: false, defaultProtocol);
        using var vm = new DashboardViewModel();

        await vm.LoadAsync(force: true);

        Assert.Equal(expected, vm.SelectedProtocol);
    }

    [Fact]
    public async Task My_configs_connects_through_the_imported_server_and_reports_the_result()
    {
        (await SignInTests.SignInWithEmailAsync("my.configs@example.com")).Dispose();
        await ServiceLocator.PersonalServerRepository.CreateFromPasteAsync(
            "Home relay", "ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpob21lLXNlY3JldA@127.0.0.1:8389#home", "paste");
        using var vm = new DashboardViewModel();
        await vm.LoadAsync(force: true);
        await TestHost.Until(() => vm.HasPersonalConfigs);

        await vm.ShowPersonalConfigsAsync();
        var own = Assert.Single(vm.Servers);
        Assert.True(own.IsPersonalConfig && !vm.ShowStreamingOnly);
        Assert.Equal(("Home relay", "shadowsocks"), (own.Name, vm.SelectedProtocol));

        int vpnSessions;
        // The VPN session count is read under a lock on the store before connecting. The check at
        // the end shows a personal-config connection records last_result "success" on the server
        // without creating a VPN session.
        lock (TestHost.Server.Store) vpnSessions = TestHost.Server.Store.VpnSessions.Count;
        await vm.TogglePowerAsync();
        Assert.IsType<ConnectionState.Connected>(vm.ConnectionState);
        lock (TestHost.Server.Store)
        {
            var stored = TestHost.Server.Store.Accounts["my.configs@example.com"].PersonalServers.Single();
            Assert.Equal("success", (string?)stored["last_result"]);
            Assert.Equal(vpnSessions, TestHost.Server.Store.VpnSessions.Count);
        }

        await vm.TogglePowerAsync();
        Assert.Equal(ConnectionState.DisconnectedState, vm.ConnectionState);
        // Connections through a personal config are expected to leave the connection history
        // empty.
        Assert.Empty(await ServiceLocator.ConnectionHistoryRepository.FetchAsync());

        // Turning the streaming filter off leaves My configs and brings the regular list, with
        // server 1, back.
        await vm.ToggleStreamingAsync(false);   // Explore leaves My configs
        Assert.False(vm.IsShowingPersonalConfigs);
        Assert.Contains(vm.Servers, s => s.Id == 1);

        // Manual entry: the fields as ImportConfigScreen files them.
        await ServiceLocator.PersonalServerRepository.CreateFromFormAsync("Office WG", "wireguard", "127.0.0.1", 51821,
            new Dictionary<string, string>
            {
                ["server"] = "127.0.0.1", ["port"] = "51821", ["ip"] = "10.9.0.2/32", ["dns"] = "1.1.1.1",
                ["privkey"] = "yAnz5TF+lXXJte14tji3zlMNq+hd2rYUIgJBgB3fBmk=",
                ["pubkey"] = "xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=",
            });
        // The list is reloaded so the server just created by the form appears. Server and protocol
        // are then chosen by hand before connecting.
        await vm.ShowPersonalConfigsAsync();
        vm.SelectedServer = vm.Servers.Single(s => s.Name == "Office WG");
        vm.SelectedProtocol = "wireguard";
        await vm.TogglePowerAsync();
        Assert.IsType<ConnectionState.Connected>(vm.ConnectionState);
        lock (TestHost.Server.Store)
            Assert.Equal("success", (string?)TestHost.Server.Store.Accounts["my.configs@example.com"].PersonalServers
                .Single(p => (string?)p["display_name"] == "Office WG")["last_result"]);
        await vm.TogglePowerAsync();
    }
}
