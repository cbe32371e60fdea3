/*
 * Bindable record of one checked-out document. Each field-backed property setter goes through
 * SetProperty, which stores the value and raises PropertyChanged even when the value is unchanged.
 * LiteDB keys the record by Id, and UploadDownloadProgress is marked BsonIgnore, so it is not
 * stored. Id is excluded from Newtonsoft JSON. FileExists and CanOpen are computed on every read
 * and raise no notifications, so bindings to them refresh only when something else prompts it.
 */
using DaltaNex.Model;
using DaltaNex.Model.Util;
using LiteDB;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ZenviRix.Models;

public class CheckedOutDocument : INotifyPropertyChanged
{
    private long _activityId;
    private DocumentActivityType _activityType;
    private DateTime? _checkedIn = null;
    /// <summary>
    /// Set to local time when the object is constructed. CheckedOutDateComparer orders documents by
    /// this value.
    /// </summary>
    private DateTime _checkedOut = DateTime.Now;
    private ErrorReason _checkInErrorReason;
    private string _documentId = string.Empty;
    private Document _document;
    private DocumentType _documentType;
    private ErrorReason _errorReason;
    private string _hash = string.Empty;
    private ImageSource _icon;
    private string _name = string.Empty;
    private string _path = string.Empty;
    private DocumentState _state;
    /// <summary>
    /// Starts at -1, and since the property is BsonIgnore, every instance rebuilt from the database
    /// starts at -1 again.
    /// </summary>
    private int _uploadDownloadProgress = -1;
    private string _versionId;

    public long ActivityId
    {
        get => _activityId;
        set => SetProperty(ref _activityId, value);
    }

    public DocumentActivityType ActivityType
    {
        get => _activityType;
        set => SetProperty(ref _activityType, value);
    }

    public DateTime? CheckedIn
    {
        get => _checkedIn;
        set => SetProperty(ref _checkedIn, value);
    }

    public DateTime CheckedOut
    {
        get => _checkedOut;
        set => SetProperty(ref _checkedOut, value);
    }

    public ErrorReason CheckInErrorReason
    {
        get => _checkInErrorReason;
        set => SetProperty(ref _checkInErrorReason, value);
    }

    public Document Document
    {
        get => _document;
        set => SetProperty(ref _document, value);
    }

    public string DocumentId
    {
        get => _documentId;
        set => SetProperty(ref _documentId, value);
    }

    public DocumentType DocumentType
    {
        get => _documentType;
        set => SetProperty(ref _documentType, value);
    }

    public ErrorReason ErrorReason
    {
        get => _errorReason;
        set => SetProperty(ref _errorReason, value);
    }

    public string Hash
    {
        get => _hash;
        set => SetProperty(ref _hash, value);
    }

    [BsonId]
    [JsonIgnore]
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Path
    {
        get => _path;
        set => SetProperty(ref _path, value);
    }

    public DocumentState State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }

    [BsonIgnore]
    public int UploadDownloadProgress
    {
        get => _uploadDownloadProgress;
        set => SetProperty(ref _uploadDownloadProgress, value);
    }

    public string VersionId
    {
        get => _versionId;
        set => SetProperty(ref _versionId, value);
    }

    public bool FileExists
    {
        get
        {
            // Hits the disk on every read. An empty Path returns false before File.Exists is
            // called.
            return !string.IsNullOrEmpty(Path) && File.Exists(Path);
        }
    }

    public bool CanOpen
    {
        get
        {
            // Only the Editting and Uploading states allow opening, and any other state returns
            // false.
            switch (State)
            {
                case DocumentState.Editting:
                case DocumentState.Uploading:
                    return true;

                default:
                    return false;
            }
        }
    }

    public ImageSource Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    /// <summary>
    /// A plain auto-property, so setting it raises no PropertyChanged.
    /// </summary>
    public int? ActivityCount { get; set; } = null;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setting Name raises
    /// PropertyChanged for "Name". There is no equality check, so assigning the same value still
    /// notifies.
    /// </summary>
    protected virtual void SetProperty<T>(ref T obj, T value, [CallerMemberName] string propertyName = "")
    {
        obj = value;
        OnPropertyChanged(propertyName);
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional invoke skips raising the event when nothing is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
