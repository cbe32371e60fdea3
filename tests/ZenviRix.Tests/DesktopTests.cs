/*
 * Tests for the desktop's helpers. They write document and version IDs into Word, Excel and
 * PowerPoint files as a custom XML part (and, for presentations, a tag on the first slide), and
 * remove them from a copy. They also cover file access checks and hashing, proxy options, sorted
 * insertion of check-outs, enum display text from resources, and device verification against a
 * locally started service. The private helpers build minimal packages with the Open XML SDK and
 * read back what SetMetadata wrote without using the desktop's own reading code. The verification
 * test uses the file-backed device config, clearing it before and after so the run starts and ends
 * unregistered.
 */
using System.ComponentModel;
using System.Dynamic;
using DaltaNex.Config;
using DaltaNex.Config.Utils;
using DaltaNex.Encryption;
using DaltaNex.Http;
using DaltaNex.Model;
using DaltaNex.Model.Util;
using DaltaNex.Repository.Api;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Xunit;
using ZenviRix.Authentication;
using ZenviRix.Misc;
using ZenviRix.Models;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using DocumentState = ZenviRix.Models.DocumentState;

namespace ZenviRix.Tests;

public class DesktopTests
{
    /// <summary>
    /// Metadata counts only custom XML parts whose root is in this namespace.
    /// </summary>
    private static readonly XNamespace MetadataNamespace = "https://documents.example/document";

    [Fact]
    public void MetadataIsWrittenIntoWordExcelAndPowerPointAndRemovedFromACopy()
    {
        foreach (var type in new[] { DocumentType.Letter, DocumentType.Spreadsheet, DocumentType.Presentation })
        {
            // A GUID name keeps runs apart, and the type's extension matches the package created
            // for it.
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{type.GetExtension()}");
            Create(type, path);
            var document = new CheckedOutDocument { DocumentId = "document-1", VersionId = "version-1", DocumentType = type, Path = path };

            DocumentXMLMetadata.SetMetadata(document);
            document.VersionId = "version-2";
            // Writing a second time with a new version must replace the earlier metadata.
            // Assert.Single below shows no second part was added.
            DocumentXMLMetadata.SetMetadata(document);

            // Reading from an in-memory copy leaves the file unlocked, so it can be copied and
            // deleted afterwards.
            using (var package = Open(type, new MemoryStream(File.ReadAllBytes(path))))
            {
                Assert.Equal(new[] { "document-1", "version-2" }, Assert.Single(Metadata(package)));
                if (type == DocumentType.Presentation)
                    Assert.Equal("version-2", Assert.Single(SlideTags(package)));
            }

            var copy = new MemoryStream();
            copy.Write(File.ReadAllBytes(path));
            // RemoveMetadata works on the stream, so the file on disk keeps its metadata.
            DocumentXMLMetadata.RemoveMetadata(document, copy);
            using (var package = Open(type, copy))
            {
                Assert.Empty(Metadata(package));
                // Both the custom XML part and the slide tag must be gone from the copy.
                Assert.Empty(SlideTags(package));
            }

            File.Delete(path);
        }

        var pdf = Path.GetTempFileName();
        File.WriteAllText(pdf, "%PDF-1.4");
        DocumentXMLMetadata.SetMetadata(new CheckedOutDocument { DocumentType = DocumentType.Pdf, Path = pdf, VersionId = "version-1" });
        // A PDF is left byte for byte unchanged.
        Assert.Equal("%PDF-1.4", File.ReadAllText(pdf));
        File.Delete(pdf);
    }

    /// <summary>
    /// Creates the smallest package of each type that still opens: Word with a body and one
    /// paragraph, Excel with a workbook and an empty sheet list, PowerPoint with one slide.
    /// </summary>
    private static void Create(DocumentType type, string path)
    {
        switch (type)
        {
            case DocumentType.Letter:
                using (var word = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    word.AddMainDocumentPart().Document = new Wordprocessing.Document(new Wordprocessing.Body(new Wordprocessing.Paragraph()));
                break;
            case DocumentType.Spreadsheet:
                using (var excel = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                    excel.AddWorkbookPart().Workbook = new Spreadsheet.Workbook(new Spreadsheet.Sheets());
                break;
            default:
                using (var powerPoint = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
                {
                    var presentationPart = powerPoint.AddPresentationPart();
                    // The slide part is added first so its relationship ID can be put in the
                    // SlideIdList.
                    var slidePart = presentationPart.AddNewPart<SlidePart>();
                    slidePart.Slide = new Slide(new CommonSlideData(new ShapeTree()));
                    // 256 is the lowest slide ID the Open XML schema allows.
                    presentationPart.Presentation = new Presentation(new SlideIdList(new SlideId { Id = 256, RelationshipId = presentationPart.GetIdOfPart(slidePart) }));
                }

                break;
        }
    }

    /// <summary>
    /// Opens the package read-only, matching its type to the one Create made.
    /// </summary>
    private static OpenXmlPackage Open(DocumentType type, Stream stream) => type switch
    {
        DocumentType.Letter => WordprocessingDocument.Open(stream, false),
        DocumentType.Spreadsheet => SpreadsheetDocument.Open(stream, false),
        _ => PresentationDocument.Open(stream, false)
    };

    /// <summary>
    /// Custom XML parts hang off each format's main part. Each matching part yields its DocumentID
    /// and VersionID as a pair.
    /// </summary>
    private static List<string[]> Metadata(OpenXmlPackage package)
    {
        OpenXmlPartContainer main = package switch
        {
            WordprocessingDocument word => word.MainDocumentPart!,
            SpreadsheetDocument excel => excel.WorkbookPart!,
            _ => ((PresentationDocument)package).PresentationPart!
        };
        return main.GetPartsOfType<CustomXmlPart>()
            .Select(part => XDocument.Load(part.GetStream()).Root!)
            .Where(root => root.Name.Namespace == MetadataNamespace)
            .Select(root => new[] { (string)root.Element(MetadataNamespace + "DocumentID")!, (string)root.Element(MetadataNamespace + "VersionID")! })
            .ToList();
    }

    private static IEnumerable<string> SlideTags(OpenXmlPackage package)
    {
        // Only presentations can carry slide tags.
        if (package is not PresentationDocument presentation)
            return [];
        var presentationPart = presentation.PresentationPart!;
        // The first slide is found through the first SlideId's relationship, not through part
        // order.
        var firstSlide = (SlidePart)presentationPart.GetPartById(presentationPart.Presentation.SlideIdList!.Elements<SlideId>().First().RelationshipId!);
        // Each customer-data entry points by relationship ID to a tags part, whose tags are
        // filtered by name.
        return (firstSlide.Slide.CommonSlideData?.CustomerDataList?.Elements<CustomerDataTags>() ?? [])
            .SelectMany(tags => ((UserDefinedTagsPart)firstSlide.GetPartById(tags.Id!)).TagList!.Elements<Tag>())
            .Where(tag => tag.Name == "ZENMEREX-VERSION-ID")
            .Select(tag => tag.Val!.Value!)
            .ToList();
    }

    [Fact]
    public void CheckFileAccessTellsRemovedInUseAndFreeFilesApartAndHashesTheBytes()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");

        // An unopened file is accessible and gives ErrorReason.None.
        Assert.True(Utility.CheckFileAccess(path, out var reason));
        Assert.Equal(ErrorReason.None, reason);
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Another handle that still shares read and write is enough for the file to be
            // reported in use.
            Assert.False(Utility.CheckFileAccess(path, out reason));
            Assert.Equal(ErrorReason.FileInUse, reason);
            // Hashing still works while the file is held open, and gives upper-case hex of the
            // file's bytes.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Utility.GetFileSHA256Hash(path));
        }

        File.Delete(path);
        Assert.False(Utility.CheckFileAccess(path, out reason));
        // A deleted file is reported as removed rather than as in use.
        Assert.Equal(ErrorReason.LocalFileRemoved, reason);
    }

    [Fact]
    public void ProxyIsUsedOnlyWhenTurnedOnWithCredentialsOnlyForAUsername()
    {
        // A host and port alone give no proxy unless UseProxy is on.
        Assert.Null(new Options { ProxyHost = "proxy.example", ProxyPort = 3128 }.GetProxy());

        var anonymous = new Options { UseProxy = true, ProxyHost = "proxy.example", ProxyPort = 3128, ProxyPassword = "secret" }.GetProxy();
        Assert.Equal(new Uri("http://proxy.example:3128/"), anonymous.Address);
        // A password without a username gives no credentials.
        Assert.Null(anonymous.Credentials);

        var signedIn = new Options { UseProxy = true, ProxyHost = "proxy.example", ProxyPort = 3128, ProxyUsername = "user", ProxyPassword = "secret" }.GetProxy();
        var credential = signedIn.Credentials!.GetCredential(signedIn.Address!, "Basic")!;
        // With a username, both the username and the password go into the credential.
        Assert.Equal(("user", "secret"), (credential.UserName, credential.Password));
    }

    [Fact]
    public void AddSortedKeepsTheNewestCheckOutFirst()
    {
        var list = new List<CheckedOutDocument>();
        var comparer = new CheckedOutDateComparer();
        foreach (var hour in new[] { 9, 11, 10, 8 })
            list.AddSorted(new CheckedOutDocument { CheckedOut = new DateTime(2026, 1, 1, hour, 0, 0) }, comparer);

        // Adding 9, 11, 10 and 8 o'clock in that order leaves them newest first: 11, 10, 9, 8.
        Assert.Equal(new[] { 11, 10, 9, 8 }, list.Select(d => d.CheckedOut.Hour));
    }

    [Fact]
    public void StatesAndErrorReasonsShowTheirMessagesFromTheResources()
    {
        // The enum converters turn values into text from the resources, not into the member names.
        Assert.Equal("File currently in use, close the file and try again",
            TypeDescriptor.GetConverter(typeof(ErrorReason)).ConvertToString(ErrorReason.FileInUse));
        Assert.Equal("Available to Edit", TypeDescriptor.GetConverter(typeof(DocumentState)).ConvertToString(DocumentState.Editting));
    }

    [Fact]
    public async Task DeviceVerificationRegistersWithALoginTokenThenValidatesAndReadsTheUser()
    {
        // await using stops and disposes the service when the test ends.
        await using var service = Metatron.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await service.StartAsync();
        // DefaultDeviceConfigProvider writes to ConfigPath, so the directory must exist first.
        Directory.CreateDirectory(ConfigUtils.ConfigPath);
        var client = new MetatronClient(new HttpClient()) { EncryptionService = new EncryptionService(new DefaultDeviceConfigProvider()) };
        client.UpdateHttpEndpoint(service.Urls.First());
        // Clears any device config left by an earlier run, so the client starts unregistered.
        client.EncryptionService.CleanUpConfig();
        var verification = new DeviceVerification(client);

        // An unregistered device fails validation, which gives null rather than an exception.
        Assert.Null(await verification.Validate());

        var login = await new UserApiAuthenticationRepository(client).Authenticate(new User { Email = "sam@example.com", Password = "sam-password" });
        // Registering with the login token stores the new device config through the file-backed
        // provider.
        var registration = await verification.Register(login.Token, "xero");
        Assert.Equal(client.EncryptionService.ApiDeviceId, registration.Id);

        var validation = await verification.Validate();
        // The device now validates as user 2, whose login token registered it.
        Assert.Equal("2", validation.UserId);
        Assert.Equal("Sam Sample", (await verification.GetUserDetails(validation.UserId)).DisplayName);
        // Removes the stored device config so later runs start unregistered.
        client.EncryptionService.CleanUpConfig();
    }
}
