/*
 * Unit tests for the shared library that need no running service. They cover key agreement and
 * request signing in EncryptionService, file naming and extension rules on Document, the JSON
 * helpers, the user and device config files under ConfigUtils.ConfigPath, merge fields, date
 * localisation, file helpers and the byte layout of encrypted transmissions. The config tests
 * create and delete real files in ConfigUtils.ConfigPath, so they can interfere with each other if
 * run at the same time. MemoryDeviceConfigProvider lets an EncryptionService keep its config in a
 * field, so the signing test leaves nothing on disk.
 */
using System.Security.Cryptography;
using System.Text;
using DaltaNex.Config;
using DaltaNex.Config.Utils;
using DaltaNex.Encryption;
using DaltaNex.Encryption.Utils;
using DaltaNex.Http;
using DaltaNex.Model;
using DaltaNex.Util;
using DaltaNex.Util.IO;
using DaltaNex.Util.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// ConfigUtils and MetatronClient.Instance are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaNex.Tests;

/// <summary>
/// Keeps a device config in memory, so that a test's EncryptionService touches no file.
/// </summary>
public class MemoryDeviceConfigProvider : IDeviceConfigProvider
{
    /// <summary>
    /// Public so a test can check which exact instance EncryptionService saved, as the Assert.Same
    /// check in the signing test does.
    /// </summary>
    public DeviceConfig? Stored { get; private set; }
    public DeviceConfig? Load() => Stored;
    public void Save(DeviceConfig? config) => Stored = config;
    /// <summary>
    /// After Delete, Load returns null here, while the file-backed provider's Load still returns a
    /// config that is merely invalid.
    /// </summary>
    public void Delete() => Stored = null;
}

public class LibraryTests
{
    /// <summary>
    /// Two EncryptionService instances play the device and the service side. Each side combines its
    /// own key pair with the other's public key, and both must derive the same secret.
    /// </summary>
    [Fact]
    public void DeviceAndServiceReachTheSameSecretAndTheSignatureVerifiesWithIt()
    {
        var provider = new MemoryDeviceConfigProvider();
        var device = new EncryptionService(provider);
        var service = new EncryptionService(new MemoryDeviceConfigProvider());

        // UpdateConfig takes the service's public key and derives ApiSecret from it. It then saves
        // the config through the provider, which the Assert.Same check below confirms.
        device.UpdateConfig(new Device { DeviceId = "device-1", ServerPublicKey = service.DevicePublicKey });
        var serviceSecret = service.CreateSecretKey(device.DevicePublicKey);

        Assert.True(device.IsConfigured);
        Assert.Equal(serviceSecret, device.Config.ApiSecret);
        // The range lets the derived secret be 32 bytes or one byte shorter.
        Assert.InRange(serviceSecret.Length, 31, 32);
        Assert.Same(device.Config, provider.Stored);

        // A fixed salt of bytes 0 to 31 makes the header's salt predictable: the lower-case hex
        // string "000102…1f".
        var salt = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        // ComputeSignature returns Base64 of an ASCII JSON header carrying signedTime, salt and
        // hmac.
        var header = JObject.Parse(Encoding.ASCII.GetString(Convert.FromBase64String(device.ComputeSignature("document/1", "{}", salt))));
        var signedTime = (long)header["signedTime"]!;
        Assert.Equal(Convert.ToHexString(salt).ToLower(), (string?)header["salt"]);
        // signedTime is Unix seconds and must fall within the five seconds before the check.
        Assert.InRange(signedTime, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The signed message is the salt, then signedTime as the 8 bytes BitConverter gives, then
        // UTF-8 of "/" plus path plus body. Here that is 32 + 8 + 13 ("/document/1{}") = 53 bytes.
        var signed = salt.Concat(BitConverter.GetBytes(signedTime)).Concat(Encoding.UTF8.GetBytes("/document/1{}")).ToArray();
        // The expected hmac is HMAC-SHA256 over that message, keyed with the secret the service
        // side derived, in lower-case hex. A match proves the device signed with the agreed
        // secret.
        Assert.Equal(Convert.ToHexString(HMACSHA256.HashData(serviceSecret, signed)).ToLower(), (string?)header["hmac"]);

        // A service that was never given a server key has no secret, so signing without a salt
        // argument throws ArgumentException.
        Assert.Throws<ArgumentException>(() => new EncryptionService(new MemoryDeviceConfigProvider()).ComputeSignature("document/1", "{}"));
    }

    [Fact]
    public void FileNameCarriesReferenceCountAndVersionWithoutInvalidCharacters()
    {
        // The name needs both trimming and character removal.
        var document = new Document { Name = " Budget/Plan & Notes#%\t", ReferenceNumber = "1001", VersionId = "v1", Type = "Letter" };

        // The name loses '/', '&', '#', '%' and the tab, and is trimmed, which leaves the two
        // spaces that sat around '&'. Then come " (ZENMEREX-1001)", "_3" for the count, "_v1" for
        // the version, and ".docx" from Type "Letter".
        Assert.Equal("BudgetPlan  Notes (ZENMEREX-1001)_3_v1.docx", document.GetFileName(true, true, 3));
        // With both flags off and a count of 0, only the cleaned name and the extension remain.
        Assert.Equal("BudgetPlan  Notes.docx", document.GetFileName(false, false, 0));

        document.Name = new string('a', 300);
        var capped = document.GetFileName(true);
        // A 300-character name is cut so that the whole file name is 255 characters long.
        Assert.Equal(255, capped.Length);
        // The cut takes characters from the name, so the reference suffix and extension survive
        // intact.
        Assert.EndsWith("a (ZENMEREX-1001).docx", capped);
    }

    [Fact]
    public void FileExtensionPrefersTheOriginalFileNameThenTheType()
    {
        // The original file name's extension wins and is lower-cased.
        Assert.Equal(".xlsx", new Document { OriginalFileName = "Report.XLSX", Type = "Letter" }.GetFileExtension());
        // ".env" gives no usable extension, so the type decides, and "Presentation-Legacy" maps to
        // ".ppt".
        Assert.Equal(".ppt", new Document { OriginalFileName = ".env", Type = "Presentation-Legacy" }.GetFileExtension());
        // With no extension on the original name, the type "Letter" gives ".docx".
        Assert.Equal(".docx", new Document { OriginalFileName = "no extension", Type = "Letter" }.GetFileExtension());
    }

    [Fact]
    public void KeyValuePairsAreWrittenAsObjectsAndReadBack()
    {
        var converter = new KeyValuePairJsonConverter();
        var pairs = new List<KeyValuePair<string, string>> { new("1", "one"), new("b", "two") };
        var json = JsonConvert.SerializeObject(pairs, converter);

        // Each pair becomes its own one-property object, and a numeric-looking key such as "1"
        // stays a string property name.
        Assert.Equal("[{\"1\":\"one\"},{\"b\":\"two\"}]", json);
        // Reading back with the same converter must give the same pairs in the same order.
        Assert.Equal(pairs, JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(json, converter));
    }

    [Fact]
    public void UserConfigIsMadeForTheConfiguredEnvironmentAndRebuiltWhenTheAuthedOneDiffers()
    {
        var userFile = Path.Combine(ConfigUtils.ConfigPath, "user.json");
        Directory.CreateDirectory(ConfigUtils.ConfigPath);
        // Removing user.json forces LoadUserConfig down the path that creates a new config.
        File.Delete(userFile);
        _ = new MetatronClient(new HttpClient());

        var created = ConfigUtils.LoadUserConfig();
        // A freshly created config uses the Development environment, and its APIUrl is that
        // environment's.
        Assert.Equal(ConfigurationEnvironment.Development, created.Environment);
        Assert.Equal("http://development.invalid/", created.EnvironmentProperties["APIUrl"]);
        Assert.True(File.Exists(userFile));

        // The file's AuthedEnvironment (Production) differs from its Environment (Sandbox), and
        // its APIUrl is stale.
        File.WriteAllText(userFile, JsonConvert.SerializeObject(new UserConfig
        {
            Environment = ConfigurationEnvironment.Sandbox,
            AuthedEnvironment = ConfigurationEnvironment.Production,
            EnvironmentProperties = { ["APIUrl"] = "http://stale.invalid/" }
        }));
        // Because of that mismatch, the load rebuilds the config for Environment.
        // AuthedEnvironment becomes Sandbox and the stale APIUrl is replaced with the sandbox one.
        var rebuilt = ConfigUtils.LoadUserConfig();
        Assert.Equal(ConfigurationEnvironment.Sandbox, rebuilt.AuthedEnvironment);
        Assert.Equal("http://sandbox.invalid/", rebuilt.EnvironmentProperties["APIUrl"]);
        // Removing the file keeps later tests from loading this config.
        File.Delete(userFile);
    }

    [Fact]
    public void CleanConfigRemovesTheUserAndDeviceFilesAndEmptiesTheCache()
    {
        var cache = Path.Combine(ConfigUtils.ConfigPath, "cache");
        Directory.CreateDirectory(cache);
        File.WriteAllText(Path.Combine(ConfigUtils.ConfigPath, "user.json"), "{}");
        File.WriteAllText(Path.Combine(ConfigUtils.ConfigPath, "device.json"), "{}");
        // A file in the cache checks that CleanConfig empties the directory.
        File.WriteAllText(Path.Combine(cache, "cached.txt"), "cached");

        ConfigUtils.CleanConfig();

        Assert.False(File.Exists(Path.Combine(ConfigUtils.ConfigPath, "user.json")));
        Assert.False(File.Exists(Path.Combine(ConfigUtils.ConfigPath, "device.json")));
        // EnumerateFileSystemEntries would throw on a missing directory, so this also shows that
        // the cache directory itself is kept, only emptied.
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
    }

    [Fact]
    public void MergeFieldsNameTheDocumentAndItsAuthor()
    {
        var document = new Document { Name = "Letter", ReferenceNumber = "1001", CreatedOn = new DateTime(2026, 3, 4) };
        // Document merge fields come in the order name, reference number, creation date. The date
        // is formatted as day without a leading zero, short month name and four-digit year.
        Assert.Equal(new[] { "Letter", "1001", "4 Mar 2026" }, document.GetMergeFields().Select(f => f.Value));

        var user = new User { FirstName = "Alex", LastName = "Example", Email = "alex@example.com" };
        var fields = user.GetMergeFields().ToDictionary(f => f.Key, f => f.Value);
        // Without a DisplayName, the author name is first and last name joined by a space.
        Assert.Equal("Alex Example", fields["AuthorName"]);
        Assert.Equal("alex@example.com", fields["OwnerEmail"]);
        user.DisplayName = "A. Example";
        user.EmailAlias = "partner@example.com";
        fields = user.GetMergeFields().ToDictionary(f => f.Key, f => f.Value);
        // Once DisplayName is set, OwnerName uses it.
        Assert.Equal("A. Example", fields["OwnerName"]);
        // Once EmailAlias is set, AuthorEmail uses it instead of Email.
        Assert.Equal("partner@example.com", fields["AuthorEmail"]);
    }

    [Fact]
    public void DatesAreLocalisedForAustraliaAndNewZealandAndOtherwiseUtc()
    {
        var utc = new DateTime(2024, 1, 1, 14, 0, 0, DateTimeKind.Utc);

        // For this instant the expected values imply an offset of +11 hours for AU: 14:00 UTC
        // becomes 01:00 the next day.
        Assert.Equal(new DateTime(2024, 1, 2, 1, 0, 0), DateTimeUtils.LocaliseDateTime(utc, "AU"));
        // The same instant gives +13 hours for NZ, so 03:00 the next day.
        Assert.Equal(new DateTime(2024, 1, 2, 3, 0, 0), DateTimeUtils.LocaliseDateTime(utc, "NZ"));
        // Any other country code gets the UTC value back unchanged.
        Assert.Equal(utc, DateTimeUtils.LocaliseDateTime(utc, "UK"));
        Assert.Equal(utc, DateTimeUtils.LocaliseDateTime(utc, "US"));
    }

    [Fact]
    public void FileUtilsFindIdsAddSuffixesAndCopyToTemp()
    {
        // A file name whose stem is a GUID yields that GUID.
        Assert.Equal("3f1c2a9e-5b7d-4c1e-9a2f-0d6b8e4c7a11", FileUtils.FindDocumentId("3f1c2a9e-5b7d-4c1e-9a2f-0d6b8e4c7a11.docx"));
        Assert.Null(FileUtils.FindDocumentId("notes.docx"));
        // An empty stem yields null, as a non-GUID stem does.
        Assert.Null(FileUtils.FindDocumentId(".docx"));
        // The suffix goes before the extension, and the directory is kept.
        Assert.Equal(Path.Combine("dir", "a_x.pdf"), FileUtils.AddFileSuffix(Path.Combine("dir", "a.pdf"), "_x"));
        Assert.Equal("a_x.pdf", FileUtils.AddFileSuffix("a.pdf", "_x"));

        var source = Path.GetTempFileName();
        File.WriteAllText(source, "first");
        var copy = FileUtils.CopyFileToTemp(source, "daltanex-copy.txt");
        File.WriteAllText(source, "second");
        // Copying again under the same temp name returns the same path.
        Assert.Equal(copy, FileUtils.CopyFileToTemp(source, "daltanex-copy.txt"));
        // The second copy overwrites the first, so the temp file holds the source's current
        // content.
        Assert.Equal("second", File.ReadAllText(copy));
        File.Delete(source);
        // Once the source is deleted, copying throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => FileUtils.CopyFileToTemp(source, "daltanex-copy.txt"));
    }

    [Fact]
    public void TransmissionIsSaltThenIvThenDataAndKeysHashTheUpperCaseHex()
    {
        var salt = Enumerable.Repeat((byte)1, 16).ToArray();
        var iv = Enumerable.Repeat((byte)2, 16).ToArray();
        // The arguments come in the order iv, salt, data, but the bytes are laid out as salt, iv,
        // data.
        var bytes = EncryptionUtils.CreateTransmitionBytes(iv, salt, [9, 8]);

        Assert.Equal(salt.Concat(iv).Concat(new byte[] { 9, 8 }), bytes);
        // Decoding takes 16 bytes of salt, then 16 bytes of iv, and leaves the rest as data.
        EncryptionUtils.DecodeTransmitionString(bytes, out var decodedIv, out var decodedSalt, out var data);
        Assert.Equal(iv, decodedIv);
        Assert.Equal(salt, decodedSalt);
        Assert.Equal(new byte[] { 9, 8 }, data);

        // CreateKey hashes the upper-case hex of its inputs joined together: 0x0A and 0xFF become
        // ASCII "0AFF", which is then run through SHA-256.
        Assert.Equal(SHA256.HashData(Encoding.ASCII.GetBytes("0AFF")), EncryptionUtils.CreateKey([0x0A], [0xFF]));
    }

    [Fact]
    public void JsonToModelSkipsBadFieldsDropsNonArrayMetaDataAndGivesNullForText()
    {
        // cabinet_id can't be converted to a number.
        var document = JsonConvertUtil.JsonToModel<Document>("{\"name\":\"A\",\"cabinet_id\":\"not a number\",\"reference_number\":\"7\"}");
        Assert.Equal("A", document.Name);
        // The bad field is left null while the other fields are still filled.
        Assert.Null(document.CabinetId);
        Assert.Equal("7", document.ReferenceNumber);

        var wrapped = JsonConvertUtil.JsonToModel<JObject>("{\"document\":{\"name\":\"A\",\"meta_data\":{\"k\":1}}}");
        // A meta_data value that is an object is removed from the wrapped document.
        Assert.Null(wrapped["document"]!["meta_data"]);
        // A meta_data value that is an array is kept.
        Assert.NotNull(JsonConvertUtil.JsonToModel<JObject>("{\"document\":{\"meta_data\":[1]}}")["document"]!["meta_data"]);

        // Text that isn't JSON gives null rather than an exception.
        Assert.Null(JsonConvertUtil.JsonToModel<Document>("not json"));
    }

    [Fact]
    public void DeviceConfigIsSavedLoadedAndDeleted()
    {
        // DefaultDeviceConfigProvider writes under ConfigPath, so the directory must exist first.
        Directory.CreateDirectory(ConfigUtils.ConfigPath);
        var provider = new DefaultDeviceConfigProvider();
        provider.Save(new DeviceConfig { Id = "device", ApiDeviceId = "api-device", ApiSecret = [1, 2, 3] });

        var loaded = provider.Load()!;
        Assert.Equal("api-device", loaded.ApiDeviceId);
        Assert.Equal(new byte[] { 1, 2, 3 }, loaded.ApiSecret);
        Assert.True(loaded.IsValidConfig());
        // PublicKey was never set, so it comes back null, yet the config still counts as valid.
        Assert.Null(loaded.PublicKey);

        provider.Delete();
        // After Delete, Load still returns a config, but it fails IsValidConfig.
        Assert.False(provider.Load()!.IsValidConfig());
    }
}
