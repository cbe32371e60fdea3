/*
 * Lists why a document's download or check-in failed, with None, the zero value, for no failure.
 */
using System.ComponentModel;
using ZenviRix.UI.Misc;

namespace ZenviRix.Models;

/// <summary>
/// Why a document's download or check-in failed; each description is the resource key of its
/// message.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum ErrorReason
{
    /// <summary>
    /// None has no description, unlike every other value.
    /// </summary>
    None,
    /// <summary>
    /// Utility.CheckFileAccess gives this when the file is missing.
    /// </summary>
    [Description("Unable to check-in, local file has been removed")]
    LocalFileRemoved,
    /// <summary>
    /// CheckFileAccess gives this when opening the file without sharing throws an IOException.
    /// </summary>
    [Description("File currently in use, close the file and try again")]
    FileInUse,
    [Description("Local file with the same path already exists")]
    LocalFileExists,
    [Description("Error downloading document file")]
    DownloadFailed,
    [Description("Failed to fetch document information")]
    MetadataFailed,
    [Description("Currently offline, try logging in or try again later")]
    CheckinCurrentlyOffline,
    [Description("Error occurred checking in document")]
    CheckinUnknownError,
    /// <summary>
    /// CheckFileAccess gives this when opening the file throws UnauthorizedAccessException.
    /// </summary>
    [Description("Error accessing file, ensure file is not in-use and file permissions are correct and try again...")]
    FileAccessDenied
}
