/*
 * Maps DocumentType values to the application family that opens them and to a file extension. It
 * also maps a file extension back to the hyphenated type string that Document.Type stores.
 * Document strips the hyphens before parsing, so ".pptx" gives "Presentation", which parses to
 * Presentation and returns ".pptx" again. Not every extension comes back unchanged: ".xlsm" ends
 * as ".xls", ".eml" as ".msg", and "Image" has no extension at all.
 */
using DaltaNex.Model.Util;

namespace DaltaNex.Model.Util
{
    public static class DocumentTypeMethods
    {
        /// <summary>
        /// Legacy and current Office formats share a family; for example, LetterLegacy and Letter
        /// both give Word. Phone, Note, Invoice and Template also give Word. Types without a case,
        /// such as Zipped, Text and CSV, fall through to Unsupported.
        /// </summary>
        public static DocumentApplicationType ToApplicationType(this DocumentType type)
        {
            switch (type)
            {
                case DocumentType.Letter:                
                case DocumentType.Phone:
                case DocumentType.Note:
                case DocumentType.Invoice:
                case DocumentType.Template:
                    return DocumentApplicationType.Word;

                case DocumentType.Image:
                    return DocumentApplicationType.Image;

                case DocumentType.Email:
                case DocumentType.Meeting:
                    return DocumentApplicationType.Mail;

                case DocumentType.Presentation:
                    return DocumentApplicationType.PowerPoint;

                case DocumentType.Spreadsheet:
                    return DocumentApplicationType.Excel;

                case DocumentType.Pdf:
                    return DocumentApplicationType.Pdf;

                case DocumentType.SpreadsheetLegacy:
                    return DocumentApplicationType.Excel;
                case DocumentType.LetterLegacy:
                    return DocumentApplicationType.Word;
                case DocumentType.PresentationLegacy:
                    return DocumentApplicationType.PowerPoint;

            }
            return DocumentApplicationType.Unsupported;
        }
        /// <summary>
        /// Returns a lowercase extension with its leading dot. Types with no case, including Image,
        /// Phone, Note and Meeting, return null, so callers must handle null.
        /// </summary>
        public static string? GetExtension(this DocumentType type)
        {
            switch (type)
            {
                case DocumentType.Letter:
                case DocumentType.Invoice:
                case DocumentType.Template:
                    return ".docx";

                case DocumentType.Email:
                    return ".msg";

                case DocumentType.Spreadsheet:
                    return ".xlsx";

                case DocumentType.Pdf:
                    return ".pdf";

                case DocumentType.Presentation:
                    return ".pptx";
                case DocumentType.SpreadsheetLegacy:
                    return ".xls";
                case DocumentType.LetterLegacy:
                    return ".doc";
                case DocumentType.PresentationLegacy:
                    return ".ppt";
                case DocumentType.Zipped:
                    return ".zip";
                case DocumentType.Text:
                    return ".txt";
                case DocumentType.CSV:
                    return ".csv";
            }
            return null;
        }
        /// <summary>
        /// Checks the branches in order and returns the first match. Comparison ignores case but
        /// needs the dot, so "PDF" without a dot, or an empty string, yields "Other". A null
        /// extension throws NullReferenceException.
        /// </summary>
        public static string GetDocumentTypeString(string extension)
        {
            if (extension.Equals(".ppt", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Presentation-Legacy";
            }
            else if (extension.Equals(".pptx", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Presentation";
            }
            else if (extension.Equals(".doc", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Letter-Legacy";
            }
            else if (extension.Equals(".docx", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Letter";
            }
            else if (extension.Equals(".xls", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".xlt", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".xlsm", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Spreadsheet-Legacy";
            }
            else if (extension.Equals(".xlsx", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Spreadsheet";
            }
            else if (extension.Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Pdf";
            }
            else if (extension.Equals(".eml", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".msg", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Email";
            }
            else if (extension.Equals(".png", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".gif", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".bmp", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".svg", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".jpg", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".tiff", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".jpeg", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Image";
            }
            else if (extension.Equals(".zip", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".tgz", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".rar", StringComparison.InvariantCultureIgnoreCase) || extension.Equals(".7z", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Zipped";
            }
            else if (extension.Equals(".txt", StringComparison.InvariantCultureIgnoreCase))
            {
                return "Text";
            }
            else if (extension.Equals(".csv", StringComparison.InvariantCultureIgnoreCase))
            {
                return "CSV";
            }
            else
            {
                return "Other";
            }
        }
    }
}
