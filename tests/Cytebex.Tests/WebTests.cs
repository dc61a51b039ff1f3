using System.Net;
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Data;
using Cytebex.Platform.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Maui.Networking;
using Newtonsoft.Json.Linq;

namespace Cytebex.Tests;

public class WebTests
{
    private static Task<WebResponse<JObject>> Get(string url, int retryCount = 3, int timeoutMs = 5000) =>
        ServiceUtil.Get<IWeb>().ExecuteAsync<JObject>(HttpMethod.Get, new Uri(url), CancellationToken.None, TimeSpan.FromMilliseconds(timeoutMs), retryCount: retryCount);

    [Fact]
    public async Task ServerErrorIsRetriedToSuccessAndClientErrorIsNotRetried()
    {
        TestApp.Start();
        var requests = 0;
        using var server = new LocalServer(async context =>
        {
            var path = context.Request.Path.Value;
            requests++;
            context.Response.StatusCode = path == "/missing" ? 404 : requests == 1 ? 503 : 200;
            await context.Response.WriteAsync(path == "/missing" ? "{\"code\":\"App102\"}" : "{\"value\":7}");
        });

        var retried = await Get(server.Url + "data");
        Assert.True(retried.IsSuccessful());
        Assert.Equal(7, (int)retried.ResponseObject["value"]);
        Assert.Equal(2, requests);

        var missing = await Get(server.Url + "missing");
        Assert.Equal(ResponseStatus.Error, missing.ResponseStatus);
        Assert.Equal(HttpStatusCode.NotFound, missing.ResponseCode);
        Assert.Equal("App102", missing.DotNetCustomError.Code);
        Assert.Equal(3, requests);
    }

    [Fact]
    public async Task RequestLongerThanItsTimeoutIsServerUnavailable()
    {
        TestApp.Start();
        using var server = new LocalServer(async context =>
        {
            await Task.Delay(2000);
            await context.Response.WriteAsync("{}");
        });

        var response = await Get(server.Url, retryCount: 1, timeoutMs: 200);

        Assert.Equal(ResponseStatus.ServerUnavailable, response.ResponseStatus);
    }

    [Fact]
    public async Task PinnedSelfSignedCertificatePassesAndWrongPinFails()
    {
        TestApp.Start();
        using var server = new LocalServer(context => context.Response.WriteAsync("{}"), tls: true);
        var web = ServiceUtil.Get<IWeb>();

        web.Initialize(new List<PinnedCertificate> { new("https://127.0.0.1", Convert.ToBase64String(new byte[32])) }, null);
        Assert.False((await Get(server.Url, retryCount: 1)).IsSuccessful());

        web.Initialize(new List<PinnedCertificate> { new("https://127.0.0.1", server.Pin) }, null);
        Assert.True((await Get(server.Url, retryCount: 1)).IsSuccessful());
    }

    [Fact]
    public async Task FailedReachabilityCheckIsNotReachableUntilARecheckReachesTheAddress()
    {
        TestApp.Start();
        using var server = new LocalServer(context => context.Response.WriteAsync("ok"));
        var config = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData;
        config.ConnectivityCheckRetryCount = 1;
        config.ConnectivityCheckURI = server.Url;
        Assert.Equal(ConnectivityStatus.ConnectedReachable, await Rechecked(ConnectivityStatus.ConnectedReachable));
        config.ConnectivityCheckURI = "https://127.0.0.1:9/";
        var published = new List<ConnectivityStatus>();
        var recipient = new EventRecipient<ConnectivityStatusChangedEvent>(e => { lock (published) published.Add(e.Value.ConnectivityStatus); });
        ServiceUtil.Get<IEvent>().Subscribe(recipient);
        try
        {
            Assert.Equal(ConnectivityStatus.ConnectedNotReachable, await Rechecked(ConnectivityStatus.ConnectedNotReachable));
            lock (published)
            {
                Assert.DoesNotContain(ConnectivityStatus.Connected, published);
            }

            config.ConnectivityCheckURI = server.Url;
            Assert.Equal(ConnectivityStatus.ConnectedReachable, await Rechecked(ConnectivityStatus.ConnectedReachable));
        }
        finally
        {
            ServiceUtil.Get<IEvent>().Unsubscribe(recipient);
        }
    }

    [Fact]
    public void CheckAddressTheCloudGaveSurvivesARestart()
    {
        TestApp.Start();
        var dao = Repository.Get<IRemotePlatformConfigDAO>();
        dao.RemotePlatformConfigData.ConnectivityCheckURI = "https://127.0.0.1:5443/content/eula";
        dao.Save();

        Phone.Phone.Start(TestApp.Home);

        Assert.Equal("https://127.0.0.1:5443/content/eula", Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.ConnectivityCheckURI);
    }

    private static async Task<ConnectivityStatus> Rechecked(ConnectivityStatus wanted)
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        for (var i = 0; i < 300 && configuration.GetConnectivityStatus(recheckReachability: true) != wanted; i++)
        {
            await Task.Delay(100);
        }

        return configuration.GetConnectivityStatus();
    }

    [Fact]
    public void BuildUrlEncodesTheQuery()
    {
        TestApp.Start();

        var url = ServiceUtil.Get<IWeb>().BuildUrl("https://merlin.example/upload", new[]
        {
            new KeyValuePair<string, string>("fileName", "a b&c.json"),
            new KeyValuePair<string, string>("id", "7")
        });

        Assert.Equal("https://merlin.example:443/upload?fileName=a+b%26c.json&id=7", url);
    }

    [Fact]
    public async Task ConnectivityFollowsTheNetworkAndTheCheckAddress()
    {
        TestApp.Start();
        using var server = new LocalServer(context => context.Response.WriteAsync("ok"));
        Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.ConnectivityCheckURI = server.Url;
        var published = new List<ConnectivityStatus>();
        var recipient = new EventRecipient<ConnectivityStatusChangedEvent>(e => { lock (published) published.Add(e.Value.ConnectivityStatus); });
        ServiceUtil.Get<IEvent>().Subscribe(recipient);
        try
        {
            // the start's own check ends first, so that no check of the network that was up lands after it went off
            await TestApp.Connectivity(status => status == ConnectivityStatus.ConnectedReachable);
            Connectivity.SetNetwork(false);
            Assert.Equal(ConnectivityStatus.None, ServiceUtil.Get<IConfiguration>().GetConnectivityStatus());

            Connectivity.SetNetwork(true);
            Assert.Equal(ConnectivityStatus.ConnectedReachable, await TestApp.Connectivity(status => status == ConnectivityStatus.ConnectedReachable));
            lock (published)
            {
                Assert.Contains(ConnectivityStatus.None, published);
                Assert.Equal(ConnectivityStatus.ConnectedReachable, published[^1]);
            }
        }
        finally
        {
            Connectivity.SetNetwork(true);
            ServiceUtil.Get<IEvent>().Unsubscribe(recipient);
        }
    }
}
