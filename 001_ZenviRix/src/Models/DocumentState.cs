using System.ComponentModel;
using ZenviRix.UI.Misc;

namespace ZenviRix.Models;

/// <summary>
/// Where a checked-out document is in its life on this machine; each description is the resource
/// key of its label.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum DocumentState
{
    [Description("Pending")]
    PendingMetadata,
    [Description("Pending")]
    PendingDownload,
    [Description("Downloading")]
    Downloading,
    [Description("Available to Edit")]
    Editting,
    [Description("Uploading")]
    Uploading,
    [Description("Uploading")]
    CheckinUploading,
    [Description("Checked In")]
    CheckedIn,
    [Description("Error")]
    Error
}
