// Stand-in for the ZENMEREX document service, which can't be had here: a small ASP.NET Core
// service that serves only what DaltaNex and the desktop call. It loads seed.json (a customer,
// its users, toggles and documents) and keeps every change in memory while it runs. It is also the
// plain stand-in for the sign-in services (it issues the tokens that device registration takes).
// Start it with `dotnet run --project stubs/Metatron`; it listens on http://127.0.0.1:5080 unless
// --urls says otherwise.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;

namespace Metatron;

public static class Program
{
    private const string DeviceHeader = "x-zenmerex-device";
    private const string SignatureHeader = "x-zenmerex-signature";

    /// <summary>
    /// Paths that no device signs: sign-in and registration come before a device exists, files
    /// are fetched and posted by plain URL, as from a file store, and the web application's
    /// requests come from no device.
    /// </summary>
    private static readonly string[] UnsignedPaths = ["/login", "/auth/", "/device/register", "/files", "/logs", "/updates", "/web/"];

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();
        var store = new Store(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        // One request at a time, so that the in-memory store needs no other lock.
        var gate = new SemaphoreSlim(1);

        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var path = context.Request.Path.Value ?? "/";
                if (!UnsignedPaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    context.Request.EnableBuffering();
                    var body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
                    context.Request.Body.Position = 0;
                    var device = store.Verify(context.Request.Headers[DeviceHeader], context.Request.Headers[SignatureHeader], path, body);
                    if (device == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }

                    context.Items["device"] = device;
                }

                await next();
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapPost("login", (JsonObject body) =>
        {
            var user = store.UserByEmail((string?)body["email"]);
            if (user == null || (string?)user["password"] != (string?)body["password"])
                return Results.Unauthorized();
            var userId = (string)user["id"]!;
            return Results.Json(new JsonObject { ["id"] = userId, ["Token"] = store.IssueToken(userId) });
        });

        // The plain stand-in of the Xero and Microsoft sign-ins: a seed user's email and password
        // give a token that device registration takes with the provider's auth_type.
        const string SignInPath = "auth/{provider:regex(^(xero|msft)$)}";
        app.MapGet(SignInPath, (string provider) => Results.Content(SignInPage(provider, string.Empty), "text/html"));

        app.MapPost(SignInPath, async (string provider, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var user = store.UserByEmail(form["email"]);
            if (user == null || (string?)user["password"] != form["password"])
                return Results.Content(SignInPage(provider, "Wrong email or password."), "text/html");
            return Results.Redirect($"/auth/{provider}/callback?token={store.IssueToken((string)user["id"]!)}");
        }).DisableAntiforgery();

        app.MapGet("auth/{provider}/callback", () => Results.Content("<html><body>Signed in.</body></html>", "text/html"));

        app.MapPost("device/register", (JsonObject body) =>
        {
            var details = body["details"] as JsonObject;
            var userId = store.UserOfToken((string?)details?["token"], (string?)body["auth_type"]);
            if (userId == null)
                return Results.Unauthorized();
            try
            {
                var (device, pky) = store.Register((string)body["public_key"]!, userId, (string?)body["client_uid"] ?? string.Empty);
                return Results.Json(new JsonObject { ["device_id"] = device.Id, ["pky"] = pky });
            }
            catch (Exception e)
            {
                return Results.BadRequest(e.Message);
            }
        });

        app.MapGet("device/validate/{id}", (string id, HttpContext context) =>
        {
            var device = (Device)context.Items["device"]!;
            return device.Id != id
                ? Results.NotFound()
                : Results.Json(new JsonObject { ["id"] = device.Id, ["code"] = device.ClientUid, ["user_id"] = device.UserId });
        });

        app.MapGet("user/{id}", (string id, bool? includeSecrets) =>
        {
            var user = store.Users.FirstOrDefault(u => (string?)u["id"] == id);
            return user == null ? Results.NotFound() : Results.Json(store.UserView(user, includeSecrets == true));
        });

        app.MapGet("customer/toggles", () => Results.Json(store.Toggles));

        app.MapGet("customer/{id}", (string id) =>
            (string?)store.Customer["id"] == id ? Results.Json(store.Customer) : Results.NotFound());

        app.MapGet("document/{id}", (string id) =>
            store.Documents.TryGetValue(id, out var document) ? Results.Json(store.DocumentView(document)) : Results.NotFound());

        app.MapPost("document", (JsonObject body, HttpContext context) =>
        {
            var data = body["data"] as JsonObject;
            var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
            switch ((string?)body["action"]?["value"])
            {
                case "downloadUrl":
                    var versionId = (string?)data?["id"];
                    return versionId != null && store.Versions.ContainsKey(versionId)
                        ? Results.Json(new JsonObject { ["data"] = $"{baseUrl}/files/{versionId}" })
                        : Results.NotFound();
                case "uploadForm":
                    versionId = (string?)data?["id"];
                    if (versionId == null || !store.Versions.ContainsKey(versionId))
                        return Results.NotFound();
                    var fields = new JsonObject { ["key"] = $"{(string?)data!["prefix"]}{versionId}" };
                    return Results.Json(new JsonObject { ["data"] = new JsonObject { ["url"] = $"{baseUrl}/files", ["fields"] = fields } });
                case null:
                    break;
                default:
                    return Results.BadRequest("Unknown action");
            }

            var id = (string?)body["id"];
            if (id != null)
            {
                if (!store.Documents.TryGetValue(id, out var document))
                    return Results.NotFound();
                foreach (var key in new[] { "version_id", "last_saved_on", "last_saved_user_id" })
                    if (body.ContainsKey(key))
                        document[key] = body[key]?.DeepClone();
                return Results.Json(store.DocumentView(document));
            }

            var inserted = body.DeepClone().AsObject();
            id = Guid.NewGuid().ToString();
            var firstVersion = Guid.NewGuid().ToString();
            inserted["id"] = id;
            inserted["version_id"] = firstVersion;
            inserted["customer_id"] = (string?)store.Customer["id"];
            inserted.Remove("checked_out_state");
            store.Documents[id] = inserted;
            store.Versions[firstVersion] = new JsonObject { ["id"] = firstVersion, ["document_id"] = id };
            store.Files[firstVersion] = [];
            return Results.Json(store.DocumentView(inserted));
        });

        app.MapGet("document/version/{id}", (string id) =>
        {
            if (!store.Versions.TryGetValue(id, out var version))
                return Results.NotFound();
            var view = version.DeepClone().AsObject();
            view["Document"] = store.DocumentView(store.Documents[(string)version["document_id"]!]);
            return Results.Json(view);
        });

        app.MapPost("document/version", (JsonObject body) =>
        {
            var documentId = (string?)body["document_id"];
            if (documentId == null || !store.Documents.TryGetValue(documentId, out var document))
                return Results.NotFound();
            var id = Guid.NewGuid().ToString();
            var version = new JsonObject { ["id"] = id, ["document_id"] = documentId };
            store.Versions[id] = version;
            // A new version starts from the bytes of the document's current version.
            store.Files[id] = store.Files.GetValueOrDefault((string?)document["version_id"] ?? string.Empty, []).ToArray();
            return Results.Json(version);
        });

        app.MapPost("document/activity", (JsonObject body) =>
        {
            if ((string?)body["action"]?["value"] == "get_activity_array")
            {
                var ids = (body["data"]?["data"] as JsonArray ?? []).Select(i => (long)i!);
                var activities = new JsonArray(ids.Where(store.Activities.ContainsKey)
                    .Select(i => (JsonNode)store.Activities[i].DeepClone()).ToArray());
                return Results.Json(new JsonObject { ["data"] = activities });
            }

            if (body["id"] == null)
            {
                var documentId = (string?)body["document_id"];
                if (documentId == null || !store.Documents.ContainsKey(documentId))
                    return Results.NotFound();
                var id = store.Activities.Count == 0 ? 1 : store.Activities.Keys.Max() + 1;
                var activity = new JsonObject
                {
                    ["id"] = id,
                    ["document_id"] = documentId,
                    ["user_id"] = body["user_id"]?.DeepClone(),
                    ["activity_type"] = body["activity_type"]?.DeepClone(),
                    ["checked_out_date"] = (string?)body["checked_out_date"] ?? DateTime.UtcNow.ToString("o")
                };
                store.Activities[id] = activity;
                return Results.Json(activity);
            }

            if (!store.Activities.TryGetValue((long)body["id"]!, out var existing))
                return Results.NotFound();
            foreach (var key in new[] { "checked_in_date", "checked_in_user_id", "checked_in_forced", "checked_in_action" })
                if (body.ContainsKey(key))
                    existing[key] = body[key]?.DeepClone();
            return Results.Json(existing);
        });

        // The web application's side of a check-in: it asks for one by putting a check-in date on
        // the open check-out activity, which the desktop finds through its activity poll.
        app.MapPost("web/activity/{id}/check-in", (long id) =>
        {
            if (!store.Activities.TryGetValue(id, out var activity))
                return Results.NotFound();
            activity["checked_in_date"] = DateTime.UtcNow.ToString("o");
            activity["checked_in_user_id"] = activity["user_id"]?.DeepClone();
            return Results.Json(activity);
        });

        app.MapPost("integration/ably", (JsonObject body, HttpContext context) =>
        {
            if ((string?)body["action"]?["value"] != "token")
                return Results.BadRequest("Unknown action");
            var device = (Device)context.Items["device"]!;
            var issued = DateTimeOffset.UtcNow;
            var capability = new JsonObject { [$"user:{device.UserId}"] = new JsonArray("subscribe", "presence") };
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["clientId"] = device.UserId,
                    ["capability"] = capability.ToJsonString(),
                    ["keyName"] = "metatron.desktop",
                    ["token"] = store.IssueToken(device.UserId),
                    ["expires"] = issued.AddHours(1).ToUnixTimeMilliseconds(),
                    ["issued"] = issued.ToUnixTimeMilliseconds()
                }
            });
        });

        app.MapGet("files/{versionId}", (string versionId) =>
            store.Files.TryGetValue(versionId, out var bytes)
                ? Results.File(bytes, "application/octet-stream")
                : Results.NotFound());

        // The file store's form post: the fields, then the bytes in the part named "file", which
        // the desktop sends with no file name (so it is read as a section, not as a form file).
        app.MapPost("files", async (HttpRequest request) =>
        {
            var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
            var reader = new MultipartReader(boundary!, request.Body);
            string? versionId = null;
            byte[]? file = null;
            while (await reader.ReadNextSectionAsync() is { } section)
            {
                var name = section.GetContentDispositionHeader()?.Name.Value;
                using var bytes = new MemoryStream();
                await section.Body.CopyToAsync(bytes);
                if (name == "key")
                    versionId = Encoding.UTF8.GetString(bytes.ToArray()).Split('/').Last();
                else if (name == "file")
                    file = bytes.ToArray();
            }

            if (versionId == null || file == null || !store.Versions.ContainsKey(versionId))
                return Results.BadRequest("Expected the form's key and a file");
            store.Files[versionId] = file;
            return Results.NoContent();
        });

        // The log intake: each event the desktop's log target posts is printed.
        app.MapPost("logs", async (HttpRequest request) =>
        {
            Console.WriteLine($"log: {await new StreamReader(request.Body).ReadToEndAsync()}");
            return Results.Accepted();
        });

        // The updates: manifest.json names the newest version and its package beside it.
        var updates = Path.Combine(builder.Environment.ContentRootPath, "updates");
        if (Directory.Exists(updates))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(updates), RequestPath = "/updates" });

        return app;
    }

    /// <summary>
    /// The sign-in page that stands in for the Xero ("xero") or Microsoft ("msft") sign-in.
    /// </summary>
    private static string SignInPage(string provider, string message) => $"""
        <html><body><h1>Sign in with {(provider == "msft" ? "Microsoft" : "Xero")}</h1><p>{message}</p>
        <form method="post"><input name="email" placeholder="Email"><input name="password" type="password" placeholder="Password">
        <button type="submit">Sign in</button></form></body></html>
        """;
}
