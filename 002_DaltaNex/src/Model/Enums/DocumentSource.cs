namespace DaltaNex.Model.Enums
{
    /// <summary>
    /// The source of the document/email
    /// </summary>
    public enum DocumentSource
    {
        Outlook,
        Excel,
        Word,
        Powerpoint,
        DocumentFoundry,
        BulkImporter,
        OneDriveImport,
        AttachmentAutofile,
        Web
    }
}
