/*
 * Document kinds with None as the default 0; the legacy variants (13 to 15) come after Template,
 * so values do not follow format families.
 */
namespace DaltaNex.Model.Util
{
    public enum DocumentType
    {
        None = 0,
        Letter = 1,
        Email = 2,
        Phone = 3,
        Spreadsheet = 4,
        Presentation = 5,
        Image = 6,
        Note = 7,
        Meeting = 8,
        Pdf = 9,
        Invoice = 10,
        Other = 11,
        Template = 12,
        SpreadsheetLegacy = 13,
        LetterLegacy = 14,
        PresentationLegacy = 15,
        Zipped = 16,
        Text = 17,
        CSV = 18
   }
}
