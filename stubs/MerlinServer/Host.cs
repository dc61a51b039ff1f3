// Stand-in for the Merlin.net API, the CDN and the content server: Kestrel on 127.0.0.1 (HTTPS, a client
// certificate taken when the client offers one) and the routes of every call the app makes.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Merlin;

/// <summary>An answer other than 200: the status and the app's error code, sent as {"code":"AppNNN"}.</summary>
internal sealed class ApiError(int status, string code) : Exception(code)
{
    public int Status { get; } = status;

    public string Code { get; } = code;

    // The app's codes (CertificateRefreshUtility): 400 invalid body, 401 not authorised, 404 not found,
    // 500 App304 not registered
    public static ApiError BadRequest() => new(400, "App107");
    public static ApiError Unauthorized() => new(401, "App104");
    public static ApiError NotFound() => new(404, "App102");
    public static ApiError NotRegistered() => new(500, "App304");
}

/// <summary>An answer: a status, a body and its content type (no body for HEAD).</summary>
internal sealed record Reply(byte[] Body, string ContentType, int Status = 200)
{
    public static Reply Json(object body) => new(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), "application/json");
    public static Reply Text(string text, string type = "text/plain") => new(System.Text.Encoding.UTF8.GetBytes(text), type);
}

internal sealed class Host(MerlinServer server)
{
    private readonly ContentServer content = new(server);
    private readonly MerlinApi api = new(server);
    private WebApplication app;

    public void Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(
            new HttpsConnectionAdapterOptions
            {
                ServerCertificate = server.Keys.Tls,
                ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                // The CA check is the route's: a certificate is looked at only where the app sends its identity
                ClientCertificateValidation = (_, _, _) => true
            })));
        app = builder.Build();
        app.Run(HandleAsync);
        app.StartAsync().GetAwaiter().GetResult();
    }

    public void Stop()
    {
        app?.StopAsync().GetAwaiter().GetResult();
        app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        app = null;
    }

    private async Task HandleAsync(HttpContext context)
    {
        Reply reply;
        try
        {
            reply = await RouteAsync(context);
        }
        catch (ApiError error)
        {
            reply = Reply.Json(new { code = error.Code }) with { Status = error.Status };
        }
        catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is JsonException)
        {
            reply = Reply.Json(new { code = ApiError.BadRequest().Code }) with { Status = 400 };
        }

        if (reply.Status == 200 && HttpMethods.IsPost(context.Request.Method))
        {
            server.Save();
        }

        context.Response.StatusCode = reply.Status;
        // No connection outlives its call: each call shows the client certificate the app holds at that time
        context.Response.Headers.Connection = "close";
        context.Response.ContentType = reply.ContentType;
        context.Response.ContentLength = reply.Body.Length;
        if (!HttpMethods.IsHead(context.Request.Method))
        {
            await context.Response.Body.WriteAsync(reply.Body);
        }
    }

    private async Task<Reply> RouteAsync(HttpContext context)
    {
        var request = context.Request;
        var path = (request.Path.Value ?? "").Trim('/').Split('/');
        var get = HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method);
        var post = HttpMethods.IsPost(request.Method);

        switch (path)
        {
            case ["ping"] when get:
                return Reply.Text("ok");
            case ["cdn", "environment"] when get:
                return content.Environment();
            case ["content", "strings", var file] when get:
                return content.Strings(file);
            case ["content", "appversion"] when get:
                return content.AppVersions();
            case ["content", "eula" or "privacy" or "faq" or "demo"] when get:
                return ContentServer.Page(path[1]);
            case [var region, "azuredata", "connect", var serial] when post && ContentServer.Regions.Contains(region):
                RequireToken(request, MerlinServer.AzureDataBearerToken);
                return api.Connect(region, Uri.UnescapeDataString(serial), Json(await BodyAsync(request)));
            case [var region, "logs", "prebonding"] when post && ContentServer.Regions.Contains(region):
                RequireToken(request, MerlinServer.PrebondingLogBearerToken);
                return api.KeepLog("prebonding", request.Query["fileName"], request.Headers["userDeviceInfo"], await BytesAsync(request));
        }

        if (!post || path is not ["merlin", ..])
        {
            throw ApiError.NotFound();
        }

        var client = context.Connection.ClientCertificate;
        switch (path[1..])
        {
            case ["validate"]:
                RequireToken(request, server.PublicToken);
                return api.Validate(Json(await BodyAsync(request)));
            case ["activationCode"]:
                RequireToken(request, server.PublicToken);
                return api.RequestActivationCode(Json(await BodyAsync(request)));
            case ["certificateRefresh"]:
                RequireToken(request, server.CertificateRefreshToken);
                return api.RefreshCertificate(Json(await BodyAsync(request)));
            case ["pushNotificationToken"]:
                RequireToken(request, server.CertificateRefreshToken);
                return api.RefreshPushNotificationToken(Json(await BodyAsync(request)));
            case ["secure", "fileUpload"]:
                return api.UploadSessionRecord(request.Query["fileName"], Json(await BodyAsync(request)), client);
            case ["secure", "logs", "postbonding"]:
                if (client == null || !server.Keys.IsIssued(client))
                {
                    throw ApiError.Unauthorized();
                }

                return api.KeepLog("postbonding", request.Query["fileName"], request.Headers["userDeviceInfo"], await BytesAsync(request));
            default:
                throw ApiError.NotFound();
        }
    }

    private static string Bearer(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : null;
    }

    private static void RequireToken(HttpRequest request, string token)
    {
        if (Bearer(request) != token)
        {
            throw ApiError.Unauthorized();
        }
    }

    private static async Task<string> BodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return await reader.ReadToEndAsync();
    }

    private static async Task<byte[]> BytesAsync(HttpRequest request)
    {
        using var memory = new MemoryStream();
        await request.Body.CopyToAsync(memory);
        return memory.ToArray();
    }

    private static JObject Json(string body)
    {
        try
        {
            return JObject.Parse(body);
        }
        catch (JsonException)
        {
            throw ApiError.BadRequest();
        }
    }
}
