/*
 * Writes and removes a custom XML metadata part in Word, Excel and PowerPoint Open XML packages of
 * a checked-out document. The part holds the document ID, the version ID and a UTC timestamp under
 * a fixed namespace. SetMetadata opens the file on disk for read/write and picks a package class
 * through OpenStream from the declared document type. It then deletes any earlier part in that
 * namespace through RemoveExistingPart, adds a fresh part and fills it with WriteXmlMetadata. For
 * presentations it also strips old version tags from every slide and attaches a new tag holding
 * the version ID to the first slide. RemoveMetadata runs the same removal steps on a stream the
 * caller supplies, and both public methods log exceptions instead of throwing them.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using ZenviRix.Models;
using DaltaNex.Model.Util;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace ZenviRix
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/office/open-xml/working-with-custom-xml-parts
    /// </summary>
    public static class DocumentXMLMetadata
    {
        #region Variables

        /// <summary>
        /// RemoveExistingPart recognizes this code's own parts only by this root namespace, so
        /// changing it would leave parts written earlier unmatched and a second part would pile up
        /// next to them.
        /// </summary>
        private const string XML_NAMESPACE = "https://documents.example/document";
        /// <summary>
        /// Matched by exact, case-sensitive comparison in RemoveExistingTags.
        /// </summary>
        private const string PRESENTATION_TAG_NAME = "ZENMEREX-VERSION-ID";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Should list the same types that OpenStream handles; for any other type OpenStream
        /// returns null and the public methods do nothing.
        /// </summary>
        private static readonly DocumentType[] _supportedTypes = new DocumentType[] {
            DocumentType.Letter,
            DocumentType.Spreadsheet,
            DocumentType.Presentation,
        };

        #endregion Variables

        /// <summary>
        /// Sets metadata about document in the document.
        /// </summary>
        /// <param name="checkedOutDocument"></param>
        public static void SetMetadata(CheckedOutDocument checkedOutDocument)
        {
            _logger.Debug(@"Setting document metadata {document_id} {path}", checkedOutDocument.DocumentId, checkedOutDocument.Path);

            // Opening the file is inside the try, so a missing or locked file is only logged.
            try
            {
                using FileStream stream = File.Open(checkedOutDocument.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                using OpenXmlPackage document = OpenStream(checkedOutDocument, stream);
                // Null means an unsupported type; returning here still disposes the file stream.
                if (document == null)
                {
                    return;
                }

                switch (document)
                {
                    case WordprocessingDocument wordprocessingDocument:
                        // Deleting first keeps one metadata part per package; without it every
                        // call would add another part.
                        RemoveExistingPart(wordprocessingDocument.MainDocumentPart);
                        // When the main part is missing, nothing is added and no metadata is
                        // written.
                        CustomXmlPart customWordPart = wordprocessingDocument.MainDocumentPart?.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                        if (customWordPart != null)
                        {
                            WriteXmlMetadata(checkedOutDocument, customWordPart.GetStream());
                        }
                        break;

                    case SpreadsheetDocument spreadsheetDocument:
                        RemoveExistingPart(spreadsheetDocument.WorkbookPart);
                        CustomXmlPart customSheetPart = spreadsheetDocument.WorkbookPart?.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                        if (customSheetPart != null)
                        {
                            WriteXmlMetadata(checkedOutDocument, customSheetPart.GetStream());
                        }
                        break;

                    case PresentationDocument presentationDocument:
                        // The custom part is replaced first, then RemoveExistingTags clears the
                        // version tag on every slide, so only the first slide ends up tagged.
                        RemoveExistingPart(presentationDocument.PresentationPart);
                        CustomXmlPart customPresentationPart = presentationDocument.PresentationPart?.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                        if (customPresentationPart != null)
                        {
                            WriteXmlMetadata(checkedOutDocument, customPresentationPart.GetStream());
                        }
                        RemoveExistingTags(presentationDocument.PresentationPart);

                        // A presentation without a slide list keeps the new custom XML part but
                        // gets no slide tag.
                        if (presentationDocument.PresentationPart?.Presentation.SlideIdList == null)
                        {
                            return;
                        }

                        // The first entry in the slide ID list is the first slide in presentation
                        // order.
                        DocumentFormat.OpenXml.OpenXmlElement firstChild = presentationDocument.PresentationPart.Presentation.SlideIdList.FirstOrDefault();
                        if (firstChild != null)
                        {
                            // The casts assume the list entry is a SlideId and its relationship
                            // points to a SlidePart.
                            var slideId = (SlideId)firstChild;
                            var slidePart = (SlidePart)presentationDocument.PresentationPart.GetPartById(slideId.RelationshipId);
                            var userDefinedTag = new Tag
                            {
                                Name = PRESENTATION_TAG_NAME,
                                Val = checkedOutDocument.VersionId
                            };

                            // Reuses the slide's first tags part, which may be one
                            // RemoveExistingTags emptied, or creates one.
                            UserDefinedTagsPart userDefinedTagsPart = slidePart.UserDefinedTagsParts.FirstOrDefault() ?? slidePart.AddNewPart<UserDefinedTagsPart>();
                            // A new tags part has no tag list until one is made.
                            userDefinedTagsPart.TagList ??= new TagList();
                            userDefinedTagsPart.TagList.Append(userDefinedTag);
                            // The relationship ID from slide to tags part is what the
                            // CustomerDataTags element refers to.
                            var customerDataTagRelationshipId = slidePart.GetIdOfPart(userDefinedTagsPart);

                            // A slide may lack these containers; they are created so the reference
                            // below has somewhere to go.
                            if (slidePart.Slide.CommonSlideData == null)
                            {
                                slidePart.Slide.CommonSlideData = new CommonSlideData();
                            }

                            if (slidePart.Slide.CommonSlideData.CustomerDataList == null)
                            {
                                slidePart.Slide.CommonSlideData.CustomerDataList = new CustomerDataList();
                            }

                            // Links the slide to its tags part through the relationship ID taken
                            // above.
                            var customerDataTags = new CustomerDataTags { Id = customerDataTagRelationshipId };
                            slidePart.Slide.CommonSlideData.CustomerDataList.AppendChild(customerDataTags);
                            // Writes the changed slide XML back into its part.
                            slidePart.Slide.Save();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, @"Error setting document metadata");
            }
        }

        /// <summary>
        /// Removes existing zenmerex metadata tag from all slides
        /// </summary>
        /// <param name="presentationPart"></param>
        private static void RemoveExistingTags(PresentationPart presentationPart)
        {
            // Nothing to clean when the presentation part or its slide list is absent.
            if (presentationPart?.Presentation.SlideIdList == null)
            {
                return;
            }

            // Every slide is checked, not just the first, since a tag may sit on any slide.
            foreach (SlideId slideId in presentationPart.Presentation.SlideIdList.Cast<SlideId>())
            {
                var slidePart = (SlidePart)presentationPart.GetPartById(slideId.RelationshipId);
                if (slidePart.Slide.CommonSlideData?.CustomerDataList != null)
                {
                    foreach (CustomerDataTags customerDataTags in slidePart.Slide.CommonSlideData.CustomerDataList.Cast<CustomerDataTags>())
                    {
                        // Resolves the reference's relationship ID; only user-defined tags parts
                        // are inspected.
                        if (slidePart.GetPartById(customerDataTags.Id) is UserDefinedTagsPart tagPart)
                        {
                            // For a tags part that holds the version tag, every such tag is
                            // removed and the slide's reference to the part is dropped.
                            if (tagPart.TagList.Any(e => e is Tag tag && tag.Name != null && tag.Name.Value.Equals(PRESENTATION_TAG_NAME)))
                            {
                                // The version tag and the slide's reference are removed; the tags part
                                // itself stays in the package and may be reused for the next tag.
                                tagPart.TagList.Elements<Tag>().Where(tag => tag.Name?.Value == PRESENTATION_TAG_NAME).ToList().ForEach(tag => tag.Remove());
                                slidePart.Slide.CommonSlideData.CustomerDataList.RemoveChild(customerDataTags);
                            }
                        }
                    }
                }

                // Saved on every visited slide, changed or not.
                slidePart.Slide.Save();
            }
        }

        /// <summary>
        /// Removes all zenmerex custom metadata from document
        /// </summary>
        /// <param name="checkedOutDocument"></param>
        /// <param name="stream"></param>
        public static void RemoveMetadata(CheckedOutDocument checkedOutDocument, Stream stream)
        {
            _logger.Debug(@"Removing document metadata {document_id} {path}", checkedOutDocument.DocumentId, checkedOutDocument.Path);

            try
            {
                using OpenXmlPackage document = OpenStream(checkedOutDocument, stream);
                if (document == null)
                {
                    return;
                }

                switch (document)
                {
                    case WordprocessingDocument wordprocessingDocument:
                        RemoveExistingPart(wordprocessingDocument.MainDocumentPart);
                        break;

                    case SpreadsheetDocument spreadsheetDocument:
                        RemoveExistingPart(spreadsheetDocument.WorkbookPart);
                        break;

                    case PresentationDocument presentationDocument:
                        RemoveExistingPart(presentationDocument.PresentationPart);
                        // Presentations also carry the slide tag, so both kinds of metadata are
                        // removed.
                        RemoveExistingTags(presentationDocument.PresentationPart);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, @"Error removing document metadata");
            }
        }

        /// <summary>
        /// Removes custom xml part with namespace XML_NAMESPACE
        /// </summary>
        /// <param name="part"></param>
        private static void RemoveExistingPart(OpenXmlPartContainer part)
        {
            // A package can lack its main part; then there is nothing to search.
            if (part == null)
            {
                return;
            }

            // Each custom XML part is parsed to test it; a part whose content is not well-formed
            // XML makes Load throw, which ends the whole call through the caller's catch.
            foreach (CustomXmlPart customXmlPart in part.GetPartsOfType<CustomXmlPart>().Where(e =>
                {
                    var xmlDoc = new XmlDocument();
                    using Stream stream = e.GetStream(FileMode.Open, FileAccess.Read);
                    xmlDoc.Load(stream);
                    // The document node's first child is the root element only when nothing
                    // precedes it; a part starting with an XML declaration or comment yields a
                    // node with an empty namespace and is never matched.
                    XmlNode root = xmlDoc.SelectSingleNode(".")?.FirstChild;

                    return root != null && root.NamespaceURI == XML_NAMESPACE;
                }))
            {
                part.DeletePart(customXmlPart);
            }
        }

        /// <summary>
        /// Returns the appropriate object for processing the document
        /// </summary>
        /// <param name="document"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static OpenXmlPackage OpenStream(CheckedOutDocument document, Stream stream)
        {
            // Chosen from the declared type, not the file content; a mismatch makes Open throw,
            // which the caller logs.
            switch (document.DocumentType)
            {
                case DocumentType.Letter:
                    // The second argument opens the package as editable, which the additions and
                    // deletions need.
                    return WordprocessingDocument.Open(stream, true);

                case DocumentType.Spreadsheet:
                    return SpreadsheetDocument.Open(stream, true);

                case DocumentType.Presentation:
                    return PresentationDocument.Open(stream, true);

                default:
                    _logger.Debug(@"Unsupported document type {document_id} {path} {document_type}", document.DocumentId, document.Path, document.DocumentType);
                    break;
            }

            // Reached only through the default branch.
            return null;
        }

        /// <summary>
        /// Returns true if document is a type we currently support or false if not
        /// </summary>
        public static bool IsSupportedType(CheckedOutDocument document)
        {
            return _supportedTypes.Contains(document.DocumentType);
        }

        /// <summary>
        /// Writes XML metadata to stream
        /// </summary>
        /// <param name="document"></param>
        /// <param name="stream"></param>
        private static void WriteXmlMetadata(CheckedOutDocument document, Stream stream)
        {
            // Omitting the declaration makes the Document element the part's first child, which is
            // what RemoveExistingPart tests for.
            using var xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings() { OmitXmlDeclaration = true });
            xmlWriter.WriteStartElement(@"Document", XML_NAMESPACE);
            xmlWriter.WriteElementString(@"DocumentID", document.DocumentId);
            xmlWriter.WriteElementString(@"VersionID", document.VersionId);
            // The round-trip "O" format writes the full ISO 8601 time with fractional seconds and
            // a trailing Z for UTC.
            xmlWriter.WriteElementString(@"DateTime", DateTime.UtcNow.ToString("O"));
            xmlWriter.WriteEndElement();
        }
    }
}
