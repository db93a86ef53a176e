/*
 * Checks the release lookup three ways: against a running test shop, against a fake handler that
 * returns a chosen download link, and through the version comparison alone.
 */
using System.Net;
using System.Net.Http.Json;
using Dradazo.Updates;

namespace Dradazo.Desktop.Tests;

public class AppUpdatesTests
{
    [Fact]
    public async Task CheckFindsThePublishedReleaseAndNullWhereNoneIs()
    {
        await using var shop = await TestShop.StartAsync(sync: false);
        // The shop is started with sync: false because a release check needs no signed-in session.
        var release = await AppUpdates.CheckAsync(shop.Api, "desktop-windows");
        Assert.Equal(new Version(2, 1, 0), release!.Version);
        // Only the port is compared: the check must keep the port the API was reached on, not only
        // its host name.
        Assert.Equal(new Uri(shop.Api).Port, release.Download.Port);
        // An application the check accepts but that has no published release gives null, not an
        // error.
        Assert.Null(await AppUpdates.CheckAsync(shop.Api, "agente-linux"));
    }

    [Fact]
    public async Task CheckRefusesPlainHttpAndUnknownApplications()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdates.CheckAsync("http://loja.test/api", "desktop-windows"));
        // Nothing listens at loja.test, so both refusals must come as InvalidOperationException,
        // not as a network failure.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdates.CheckAsync("https://loja.test/api", "outro-aplicativo"));
    }

    [Fact]
    public async Task CheckRefusesADownloadLinkOffTheStoresHostOrPath()
    {
        foreach (var link in new[] { "https://outra.test/apps/instaladores/desktop-windows", "https://loja.test/apps/outro/desktop-windows" })
        {
            // The Answer handler replaces the network, so the download link is the only thing that
            // can make these checks fail.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdates.CheckAsync("https://loja.test/api", "desktop-windows", default, new Answer(link)));
            Assert.Equal("O servidor retornou uma atualização inválida.", error.Message);
        }
    }

    [Fact]
    public void InstalledVersionComparesAsThreeParts()
    {
        var release = new AppRelease(new Version(1, 2, 0), "", new Uri("https://loja.test/apps/instaladores/desktop-windows"));
        // Version(1, 2) has no third part, yet it counts as 1.2.0 here, so a 1.2.0 release is not
        // newer.
        Assert.False(AppUpdates.IsNewer(release, new Version(1, 2)));
        Assert.True(AppUpdates.IsNewer(release with { Version = new Version(1, 2, 1) }, new Version(1, 2)));
        Assert.False(AppUpdates.IsNewer(release with { Version = new Version(1, 2, 1) }, new Version(1, 2, 1, 9)));
    }

    /// <summary>
    /// Answers every request with one published release whose download link is given.
    /// </summary>
    private sealed class Answer(string link) : HttpClientHandler
    {
        /// <summary>
        /// The request is ignored, and every call gets release 9.0.0 with the given link.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { version = "9.0.0", notes = "", download_url = link }) });
    }
}
