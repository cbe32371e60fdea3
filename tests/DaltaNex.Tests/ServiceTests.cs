/*
 * Integration tests for the library's repositories and client against a service that Program.Build
 * starts in-process on a loopback port. ServiceFixture is created once for the test class: it
 * starts the service, logs in, and registers the fixture client's device with the login token.
 * Every test then shares that client and the service's state, so documents inserted or changed by
 * one test stay visible to the others. The tests check logins, device validation and signature
 * refusal, customer data, the document lifecycle, file transfer through download and upload URLs,
 * the realtime token reply, and how error replies map to the library's exception types.
 */
using System.Dynamic;
using DaltaNex.Encryption;
using DaltaNex.Exception;
using DaltaNex.Http;
using DaltaNex.Model;
using DaltaNex.Repository.Api;
using DaltaNex.Util.Json;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>
/// The document-service stand-in on a free loopback port, and a client whose device it has
/// registered with a token from login.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// These IDs must already exist in the service when it starts. The read, download and
    /// last-saved tests depend on them.
    /// </summary>
    public const string LetterId = "3f1c2a9e-5b7d-4c1e-9a2f-0d6b8e4c7a11";
    public const string LetterVersionId = "9b2e7c41-1d3a-4f6b-8c5e-2a7d9f0b3e21";
    public const string NotesId = "7a4d9c2b-3e1f-4b8a-a6c5-5f2e1d0c9b32";
    public const string NotesVersionId = "c4e8a1f2-6b3d-4e9c-b7a1-8d2f5c0e6a43";

    /// <summary>
    /// Assigned in InitializeAsync. xUnit calls that before any test in the class uses the fixture.
    /// </summary>
    private WebApplication _service = null!;
    public string Url { get; private set; } = string.Empty;
    public MetatronClient Client { get; private set; } = null!;
    public string? ValidatedDeviceId { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port. The address actually bound is read
        // back from Urls.
        _service = Metatron.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await _service.StartAsync();
        Url = _service.Urls.First() + "/";
        Client = NewClient();
        // The login token is what lets the device registration below succeed, as the test with an
        // unissued token shows.
        var login = await new UserApiAuthenticationRepository(Client).Authenticate(new User { Email = "alex@example.com", Password = "alex-password" });
        // Register takes a dynamic details object, so an ExpandoObject supplies its token
        // property.
        dynamic details = new ExpandoObject();
        details.token = login.Token;
        var registration = await new DeviceApiAuthenticationRepository(Client).Register("xero", details);
        // Left null if registration returned nothing, which the first test asserts against.
        ValidatedDeviceId = registration?.Id;
    }

    public MetatronClient NewClient()
    {
        // Each client gets its own in-memory device config, so it starts unregistered and keeps
        // nothing on disk.
        var client = new MetatronClient(new HttpClient()) { EncryptionService = new EncryptionService(new MemoryDeviceConfigProvider()) };
        client.UpdateHttpEndpoint(Url);
        return client;
    }

    public async Task DisposeAsync() => await _service.DisposeAsync();
}

public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// Built on the fixture's registered client, so document calls are signed by the registered
    /// device.
    /// </summary>
    private readonly DocumentApiRepository _documents = new(service.Client);

    [Fact]
    public async Task RegisteredDeviceValidatesAndAWrongSignatureIsRefused()
    {
        Assert.NotNull(service.ValidatedDeviceId);
        // The ID the service returned on registration must be the device ID the client now signs
        // with.
        Assert.Equal(service.Client.EncryptionService!.ApiDeviceId, service.ValidatedDeviceId);
        // Validate with no argument checks the client's current config. The registered device
        // belongs to user 1, whose login was used.
        var validation = await new DeviceApiAuthenticationRepository(service.Client).Validate();
        Assert.Equal("1", validation!.UserId);
        // A Device carrying the hex of the stored ApiPublic key validates again as user 1.
        var registered = new Device { DeviceId = service.ValidatedDeviceId, ServerPublicKey = Convert.ToHexString(service.Client.EncryptionService.Config.ApiPublic) };
        Assert.Equal("1", (await new DeviceApiAuthenticationRepository(service.Client).Validate(registered))!.UserId);
        // Giving the device's own public key as the server key leads to a different secret, and
        // the service refuses it.
        registered.ServerPublicKey = service.Client.EncryptionService.DevicePublicKey;
        await Assert.ThrowsAsync<AuthorizationException>(() => new DeviceApiAuthenticationRepository(service.Client).Validate(registered));

        var forger = service.NewClient();
        // The forger gets the registered device's stored public key as its server key, but it
        // holds its own key pair.
        forger.EncryptionService!.UpdateConfig(new Device { DeviceId = "forged", ServerPublicKey = service.Client.EncryptionService.Config.PublicKey });
        // The forger then sends the registered device's ID in its headers. Its secret differs from
        // the one the service holds for that ID, so the request is refused.
        forger.UpdateClientHeaders(null, service.ValidatedDeviceId);
        await Assert.ThrowsAsync<AuthorizationException>(() => forger.GetAsync("customer/toggles"));

        dynamic details = new ExpandoObject();
        // Registration with a token that login never issued is refused.
        details.token = "not issued";
        await Assert.ThrowsAsync<AuthorizationException>(async () => await new DeviceApiAuthenticationRepository(service.NewClient()).Register("xero", details));
    }

    [Fact]
    public async Task LoginGivesATokenAndUserDetailsComeWithTheCustomer()
    {
        var users = new UserApiAuthenticationRepository(service.Client);
        var login = await users.Authenticate(new User { Email = "sam@example.com", Password = "sam-password" });
        Assert.Equal("2", login.Id);
        Assert.False(string.IsNullOrEmpty(login.Token));
        // A wrong password raises AuthorizationException.
        await Assert.ThrowsAsync<AuthorizationException>(() => users.Authenticate(new User { Email = "sam@example.com", Password = "wrong" }));

        var user = await users.GetById("1");
        Assert.Equal("Alex Example", user.DisplayName);
        Assert.Equal("100", user.Customer!.Id);
        // The password is left out of user details unless the second argument asks for it.
        Assert.Null(user.Password);
        Assert.Equal("alex-password", (await users.GetById("1", true)).Password);
    }

    [Fact]
    public async Task CustomerAndTogglesAreRead()
    {
        var customers = new CustomerApiRepository(service.Client);
        Assert.Equal("Example Practice", (await customers.GetById("100")).Name);
        // The toggle reply reads as a map of names to booleans.
        Assert.True((await customers.GetToggles())["fda_xero_login_enabled"]);
    }

    [Fact]
    public async Task DocumentsAreReadByIdAndVersionVersionedInsertedAndRepointed()
    {
        var letter = await _documents.GetById(ServiceFixture.LetterId);
        Assert.Equal("Engagement Letter", letter.Name);
        Assert.Equal(ServiceFixture.LetterVersionId, letter.VersionId);
        Assert.Equal(ServiceFixture.LetterId, (await _documents.GetByVersionId(ServiceFixture.LetterVersionId)).Id);

        // The local file path set before Insert is still on the returned document.
        var inserted = await _documents.Insert(new Document { Name = "Budget", Type = "Spreadsheet", LocalFilePath = "budget.xlsx" });
        Assert.False(string.IsNullOrEmpty(inserted.Id));
        Assert.Equal("budget.xlsx", inserted.LocalFilePath);
        Assert.Equal("Budget", (await _documents.GetByVersionId(inserted.VersionId!)).Name);

        var newVersion = await _documents.CreateNewVersion(inserted);
        // CreateNewVersion returns only the new version ID, and it must differ from the current
        // one.
        Assert.NotEqual(inserted.VersionId, newVersion);
        // UpdateDocumentVersion repoints the document, which the later GetById confirms.
        Assert.Equal(newVersion, (await _documents.UpdateDocumentVersion(inserted.Id!, newVersion!)).VersionId);
        Assert.Equal(newVersion, (await _documents.GetById(inserted.Id!)).VersionId);
    }

    [Fact]
    public async Task CheckOutShowsTheDocumentCheckedOutUntilItsActivityIsCheckedIn()
    {
        var document = await _documents.Insert(new Document { Name = "Checked out", Type = "Letter" });
        // An activity with a check-out date and no check-in date marks the document as checked
        // out.
        var activity = await _documents.UpdateDocumentActivity(new DocumentActivity
        {
            DocumentId = document.Id, UserId = 1, Type = DocumentActivityType.ZENMEREX_Desktop, CheckedOutDate = DateTime.UtcNow
        });

        var state = (await _documents.GetById(document.Id!)).CheckedOutState!;
        Assert.True(state.IsCheckedOut);
        Assert.Equal(activity.Id, state.ActivityId);
        Assert.Equal(DocumentActivityType.ZENMEREX_Desktop, state.ActivityType);

        // 999 names no activity, so the reply holds only the one that exists.
        var polled = (await _documents.GetActivityArray([activity.Id!.Value, 999])).ToList();
        Assert.Equal(activity.Id, Assert.Single(polled).Id);
        Assert.Null(polled[0].CheckedInDate);

        // Checking in sets CheckedInDate and leaves MsftDriveId null.
        var checkedIn = await _documents.CheckInDocument(document.Id!, activity.Id.Value, new User { Id = "1" }, true);
        Assert.NotNull(checkedIn.CheckedInDate);
        Assert.Null(checkedIn.MsftDriveId);
        Assert.NotNull(Assert.Single(await _documents.GetActivityArray([activity.Id.Value])).CheckedInDate);
        // After check-in, the document's state no longer reports it as checked out.
        Assert.False((await _documents.GetById(document.Id!)).CheckedOutState!.IsCheckedOut);
    }

    [Fact]
    public async Task UploadedBytesAreDownloadedFromTheVersionsUrl()
    {
        var http = new HttpClient();
        var url = await _documents.GetDownloadURL(ServiceFixture.NotesVersionId);
        // The seeded notes version downloads as text starting with "Agenda:".
        Assert.StartsWith("Agenda:", await http.GetStringAsync(url));

        // The upload URL comes with form fields that must be posted together with the file part.
        var form = await _documents.GetUploadURL(ServiceFixture.NotesVersionId);
        var content = new MultipartFormDataContent();
        foreach (var (key, value) in form.Fields)
            content.Add(new StringContent(value), key);
        // As DocumentManager.UploadFileS3 adds it: a part named "file" with no file name.
        byte[] bytes = [0x50, 0x4B, 0x03, 0x04, 0xFF, 0xC3, 0x28, 0x00, 0x80];
        content.Add(new StreamContent(new MemoryStream(bytes)), "file");
        // The upload endpoint answers 204 No Content on success.
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await http.PostAsync(form.URL, content)).StatusCode);

        // The same download URL now returns exactly the uploaded bytes.
        Assert.Equal(bytes, await http.GetByteArrayAsync(url));
    }

    [Fact]
    public async Task LastSavedIsUpdated()
    {
        var saved = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // The user ID is passed as the string "1".
        await _documents.UpdateDocumentLastSaved(ServiceFixture.NotesId, "1", saved);

        var document = await _documents.GetById(ServiceFixture.NotesId);
        // The value may come back in another time kind, so it is converted to UTC before
        // comparing.
        Assert.Equal(saved, document.LastSavedOn!.Value.ToUniversalTime());
        // The same user ID is read back as the number 1.
        Assert.Equal(1, document.LastSavedBy);
    }

    [Fact]
    public async Task RealtimeTokenIsReadAsTheDesktopReadsIt()
    {
        var reply = await service.Client.GetCustomActionAsync("integration/ably", "token", new { convert_token_request = true });
        // The reply wraps its payload in a data property, which is read here into a dictionary.
        var data = JsonConvertUtil.JsonToModel<ApiResponseData<Dictionary<string, object>>>(reply!).Data;

        Assert.Equal("1", data["clientId"].ToString());
        // The capability JSON must include a key for user 1, the client's user.
        Assert.True(JObject.Parse(data["capability"].ToString()!).ContainsKey("user:1"));
        Assert.True((long)data["expires"] > (long)data["issued"]);
        Assert.False(string.IsNullOrEmpty(data["token"].ToString()));
    }

    [Fact]
    public async Task FailedRepliesBecomeTheLibrarysExceptions()
    {
        // An unknown custom action gives BadRequestException.
        await Assert.ThrowsAsync<BadRequestException>(() => service.Client.GetCustomActionAsync("document", "unknown", new { }));
        // A client with no EncryptionService sends unsigned requests, which the service refuses
        // with AuthorizationException.
        var unsigned = new MetatronClient(new HttpClient());
        unsigned.UpdateHttpEndpoint(service.Url);
        await Assert.ThrowsAsync<AuthorizationException>(() => unsigned.GetAsync("customer/toggles"));
        // An unknown document ID surfaces as ApiException.
        await Assert.ThrowsAsync<ApiException>(() => _documents.GetById("unknown"));
    }
}
