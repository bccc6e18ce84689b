/*
 * Tests the data layer: how ApiCall maps a 401 and a coded server error to exceptions, how the
 * flexible converters and the lossy server list read loosely typed JSON, and how ApiCache handles
 * TTL, forced refresh, InvalidateOlderThan and reopening from disk.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Local;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Data.Remote;

namespace DaldeVia.Core.Tests;

/// <summary>The HTTP layer's error mapping, the models' lenient readers and the response cache.</summary>
public class DataLayerTests
{
    [Fact]
    public async Task ApiCall_maps_a_401_and_a_coded_error()
    {
        // The getter is called only for what it does on access, and its value is discarded.
        _ = TestHost.Server;
        var anonymous = ApiCall.Create(TestHost.Server.BaseUrl, TokenStore.Instance);
        // The token is deleted after the client is built but before the call, so the auth: true
        // request goes out without one and the 401 must surface as ApiUnauthorizedException.
        TokenStore.Instance.DeleteToken();

        await Assert.ThrowsAsync<ApiUnauthorizedException>(() => anonymous.GetAsync<UserProfile>("/profile", auth: true));

        var refused = await Assert.ThrowsAsync<ApiServerException>(() =>
            ServiceLocator.Api.RequestLoginCodeAsync(new JsonObject { ["email"] = "not-an-address" }));
        Assert.Equal(422, refused.Status);
        Assert.Equal("invalid_email", refused.Code);
        Assert.False(string.IsNullOrEmpty(refused.ServerMessage));
    }

    /// <summary>
    /// N and D start at -1, so a case that expects null proves the converter wrote null and did not
    /// just leave the property unset.
    /// </summary>
    private sealed record Lenient
    {
        [System.Text.Json.Serialization.JsonPropertyName("i"), System.Text.Json.Serialization.JsonConverter(typeof(FlexibleIntConverter))] public int I { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("n"), System.Text.Json.Serialization.JsonConverter(typeof(FlexibleIntNullableConverter))] public int? N { get; init; } = -1;
        [System.Text.Json.Serialization.JsonPropertyName("d"), System.Text.Json.Serialization.JsonConverter(typeof(FlexibleDoubleNullableConverter))] public double? D { get; init; } = -1;
        [System.Text.Json.Serialization.JsonPropertyName("b"), System.Text.Json.Serialization.JsonConverter(typeof(FlexibleBoolConverter))] public bool B { get; init; }
    }

    /// <summary>
    /// In the third row, true gives i 1, "x" gives n null, integer 3 gives d 3.0 and "0" gives b
    /// false. In the fourth row, "" gives 0, false gives n 0, "1e3" gives 1000.0 and number 0 gives
    /// false.
    /// </summary>
    [Theory]
    [InlineData("""{"i": 7, "n": "12", "d": "2.5", "b": true}""", 7, 12, 2.5, true)]
    [InlineData("""{"i": "7", "n": null, "d": null, "b": "1"}""", 7, null, null, true)]
    [InlineData("""{"i": true, "n": "x", "d": 3, "b": "0"}""", 1, null, 3.0, false)]
    [InlineData("""{"i": "", "n": false, "d": "1e3", "b": 0}""", 0, 0, 1000.0, false)]
    public void Converters_accept_numbers_strings_and_booleans(string json, int i, int? n, double? d, bool b)
    {
        var value = JsonSerializer.Deserialize<Lenient>(json)!;
        Assert.Equal((i, n, d, b), (value.I, value.N, value.D, value.B));
    }

    [Fact]
    public void LossyList_skips_rows_that_fail_to_parse()
    {
        // Row 2 fails because its name is a number, and the bare 5 is not an object, so both are
        // skipped. Row 3's id "3" is read as 3, and its comma-separated protocols keep only the
        // known "wireguard".
        var list = JsonSerializer.Deserialize<ServerListResponse>(
            """{"servers": [{"id": 1, "name": "A"}, {"id": 2, "name": 5}, 5, {"id": "3", "name": "C", "protocols": "wireguard,bogus"}]}""")!;
        Assert.Equal(new[] { 1, 3 }, list.Servers.Select(s => s.Id));
        Assert.Equal(new[] { "wireguard" }, list.Servers[1].Protocols);
    }

    [Fact]
    public async Task ApiCache_serves_fresh_cells_refetches_when_forced_or_stale()
    {
        var calls = 0;
        // The counter shows how many times the cache actually called the fetch.
        Task<int> Fetch() => Task.FromResult(++calls);
        var cache = new ApiCache(TimeSpan.FromMilliseconds(300));

        Assert.Equal(1, await cache.GetAsync("k", false, Fetch));
        Assert.Equal(1, await cache.GetAsync("k", false, Fetch));   // fresh: served from the cell
        Assert.Equal(2, await cache.GetAsync("k", true, Fetch));    // forced
        // The 400 ms wait outlasts the 300 ms TTL, so the cell is stale and fetched again.
        await Task.Delay(400);
        Assert.Equal(3, await cache.GetAsync("k", false, Fetch));   // past the TTL
    }

    [Fact]
    public async Task ApiCache_InvalidateOlderThan_keeps_fresh_cells_and_disk_survives_restart()
    {
        // A fresh disk name per run keeps earlier runs' cells out of this test.
        var disk = "test-" + Guid.NewGuid().ToString("N");
        var cache = new ApiCache(TimeSpan.FromMinutes(5), disk: disk);
        cache.Put("old", 1);
        await Task.Delay(300);
        cache.Put("new", 2);
        // "old" is about 300 ms old, past the 150 ms cutoff, so it is dropped, while "new" is
        // kept. The reopened cache serves 2 for "new" from disk and falls back to the fetch (-1)
        // for "old", showing the invalidation also reached the disk copy.
        cache.InvalidateOlderThan(TimeSpan.FromMilliseconds(150));

        var reopened = new ApiCache(TimeSpan.FromMinutes(5), disk: disk);
        Assert.Equal(2, await reopened.GetAsync("new", false, () => Task.FromResult(-1)));
        Assert.Equal(-1, await reopened.GetAsync("old", false, () => Task.FromResult(-1)));
    }
}
