/*
 * Keeps the list of checked-out documents in step with a local EF Core database, a UI-bound
 * collection, the files on disk and the remote document API. Initialize migrates the database,
 * imports an older LiteDB file if one is present, resets states left by an interrupted run, and
 * starts two background loops. One loop polls the server for activities already checked in. The
 * other uploads files whose SHA-256 hash has changed and retries queued check-ins. CheckOut and
 * DownloadPendingDocuments move a document through PendingMetadata, PendingDownload, Downloading
 * and Editting, and CheckIn uploads the file and then deletes the local copy. State changes are
 * saved through Upsert, which serializes use of the shared DbContext. Per-document semaphores from
 * GetDocumentLock stop a modification upload and a check-in from running on the same record at
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZenviRix.Database;
using ZenviRix.Exceptions;
using ZenviRix.Misc;
using ZenviRix.Models;
using ZenviRix.Properties;
using ZenviRix.Realtime;
using DaltaNex.Model;
using DaltaNex.Model.Util;
using DaltaNex.Repository.Api;
using LiteDB;
using Microsoft.EntityFrameworkCore;
using NLog;
using DocumentState = ZenviRix.Models.DocumentState;

namespace ZenviRix;

public static class DocumentManager
{
	private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
	/// <summary>
	/// Activity ids whose check-in was reported by the server but failed locally. NotifyCheckin
	/// adds to it. The modified-document loop retries each id and removes it on success, or when no
	/// matching document is left. All access locks the list itself.
	/// </summary>
	private static readonly List<long> _pendingCheckin = new();
	/// <summary>
	/// One SemaphoreSlim with a count of 1 per local document Id, created on first request by
	/// GetDocumentLock. Nothing here ever removes an entry.
	/// </summary>
	private static readonly ConcurrentDictionary<int, SemaphoreSlim> _documentLocks = new();
	/// <summary>
	/// Pause between passes of CheckDocumentsModifiedPendingCheckIn.
	/// </summary>
	private static readonly TimeSpan _checkModifiedCheckInDelay = TimeSpan.FromMinutes(2);
	/// <summary>
	/// Pause between passes of CheckPendingCheckin, which also waits 15 seconds before its first
	/// pass.
	/// </summary>
	private static readonly TimeSpan _checkPendingCheckInDelay = TimeSpan.FromMinutes(5);
	/// <summary>
	/// Guards the lookup-then-create in GetDocumentLock, so two callers asking for the same Id get
	/// the same semaphore.
	/// </summary>
	private static readonly object _documentLock = new();
	/// <summary>
	/// Serializes use of the single DbContext, which is not thread-safe, across Upsert and the
	/// record removal in DownloadPendingDocument.
	/// </summary>
	private static readonly object _databaseLock = new();
	private static string _dataPath;
	/// <summary>
	/// Created once in Initialize and shared for the process lifetime. CheckOut throws while it is
	/// still null.
	/// </summary>
	private static DocumentContext _dbContext = null;
	/// <summary>
	/// Set while DownloadPendingDocuments runs, so that an overlapping call returns at once instead
	/// of downloading the same records twice.
	/// </summary>
	private static bool _downloadPendingRunning;
	/// <summary>
	/// Initialize assigns a default token, which can never be cancelled, so both background loops
	/// run until the process exits.
	/// </summary>
	private static CancellationToken _cancellationToken;


	/// <summary>
	/// Bound by the UI. Inserts keep the order given by CheckedOutDateComparer, and changes from
	/// background code go through App.UIDispatcher.
	/// </summary>
	public static ObservableCollection<CheckedOutDocument> Documents { get; set; } = new();
	/// <summary>
	/// Set to the current time on each CheckOut and CheckIn.
	/// </summary>
	public static DateTime LastUserActivity { get; set; } = DateTime.Now;

	/// <summary>
	/// Must run before the other members, because they all use _dbContext and _dataPath.
	/// </summary>
	public static void Initialize(string dataPath)
	{
		_dataPath = dataPath;
		_dbContext = new DocumentContext();

		// The EF schema is migrated first, so the tables exist before the LiteDB import and the
		// load loop below.
		_dbContext.Database.Migrate();

		var databasePath = Path.Combine(_dataPath, "desktop.db");

		// The legacy file is imported only if it exists. MigrateLiteDB renames it after a
		// successful import, so a later start skips this.
		if (File.Exists(databasePath))
			MigrateLiteDB(databasePath);
		Ably.Initialize();

		// Only records not yet checked in are loaded into the list.
		foreach (var document in _dbContext
					 .Documents.Where(x => !x.CheckedIn.HasValue))
		{
			// A record left in Downloading was interrupted mid-download, so it returns to
			// PendingDownload and the next DownloadPendingDocuments pass retries it. Interrupted
			// uploads go back to Editting, so the modified-document loop or a new check-in repeats
			// them.
			if (document.State == DocumentState.Downloading)
				document.State = DocumentState.PendingDownload;
			if (document.State is DocumentState.Uploading or DocumentState.CheckinUploading)
				document.State = DocumentState.Editting;
			document.CheckInErrorReason = ErrorReason.None;

			document.Icon = Utility.GetFileIcon(document.DocumentType.GetExtension());
			// Added directly at startup. A later Upsert finds the same object already in the list
			// and only saves it.
			Documents.AddSorted(document, new CheckedOutDateComparer());

			// Older records without a type get one from their extension, for example "budget.xlsb"
			// becomes Spreadsheet. Unknown extensions leave the type as None, but the record is
			// still saved and its metadata written.
			if (document.DocumentType == DocumentType.None && !string.IsNullOrEmpty(document.Path))
			{
				switch (Path.GetExtension(document.Path))
				{
					case ".docx":
						document.DocumentType = DocumentType.Letter;
						break;
					case ".xlsx":
					case ".xlsb":
						document.DocumentType = DocumentType.Spreadsheet;
						break;
					case ".pptx":
						document.DocumentType = DocumentType.Presentation;
						break;
				}

				Upsert(document);
				DocumentXMLMetadata.SetMetadata(document);
			}
		}

		// After each login, pending and failed downloads are resumed and opened.
		AuthenticationManager.LoginStatusChanged += CheckPendingDownload;

		_cancellationToken = new CancellationToken();
		// Both loops are started without being awaited, so Initialize returns while they keep
		// running.
		CheckDocumentsModifiedPendingCheckIn(_cancellationToken).ConfigureAwait(false);
		CheckPendingCheckin(_cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// While logged in, asks the server about every desktop activity being edited. Each activity
	/// that already has a CheckedInDate goes to NotifyCheckin, which checks it in locally or queues
	/// it in _pendingCheckin. An exception ends only the current pass.
	/// </summary>
	private static async Task CheckPendingCheckin(CancellationToken cancellationToken)
	{
		await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);

		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				if (AuthenticationManager.IsLoggedIn)
				{
					_logger.Debug("Checking for documents requiring check-in");
					var documentApiRepository = new DocumentApiRepository(AuthenticationManager.MetatronClient);
					// An ActivityId of -1 means no activity, which is what MigrateLiteDB stores
					// when none was known; those records are never sent.
					var activityIds = Documents
						.Where(e =>
							e.State == DocumentState.Editting && e.ActivityId != -1 &&
							e.ActivityType == DocumentActivityType.ZENMEREX_Desktop)
						.Select(e => e.ActivityId)
						.ToArray();

					if (activityIds.Any())
					{
						// The NotifyCheckin calls run concurrently and are awaited together.
						var notifyDocumentTasks = (await documentApiRepository.GetActivityArray(activityIds))
							.Where(e => e.CheckedInDate != null)
							.Select(documentActivity => NotifyCheckin(documentActivity))
							.ToList();

						if (notifyDocumentTasks.Any())
						{
							_logger.Debug("Attempting to checkin {count} documents", notifyDocumentTasks.Count);
							await Task.WhenAll(notifyDocumentTasks);
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error checking documents for check-in");
			}

			await Task.Delay(_checkPendingCheckInDelay, cancellationToken);
		}
	}

	/// <summary>
	/// Each pass first drains the pending check-in queue, then uploads edited files whose hash
	/// differs from the last synced one. Every step is skipped while logged out.
	/// </summary>
	private static async Task CheckDocumentsModifiedPendingCheckIn(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				if (AuthenticationManager.IsLoggedIn)
				{
					var documentApiRepository = new DocumentApiRepository(AuthenticationManager.MetatronClient);
					var checkinTasks = new List<Task<(long ActivityId, bool success)>>();

					// Consumer
					long[] pendingDocuments;
					// The list is copied under lock, so NotifyCheckin can add ids while this loop
					// runs.
					lock (_pendingCheckin) pendingDocuments = _pendingCheckin.ToArray();
					foreach (var activityId in pendingDocuments)
						try
						{
							var foundDocument = Documents.FirstOrDefault(e =>
								e.ActivityId == activityId && e.CheckedIn.HasValue == false);

							// The document was checked in or removed by another path;
							// CheckInNoUpload, for instance, drops it from Documents. Its queued
							// id is discarded.
							if (foundDocument == null)
							{
								_logger.Debug("Pending check-in document no longer in documents list");
								lock (_pendingCheckin) _pendingCheckin.Remove(activityId);
								continue;
							}

							using (ScopeContext.PushProperties(new Dictionary<string, object>
								   {
									   { "activity_id", activityId }, { "document_id", foundDocument.DocumentId } }))
							{
								// This only peeks at the semaphore. A busy document stays queued
								// for the next pass, and CheckIn itself still takes the lock with
								// a zero wait.
								if (GetDocumentLock(foundDocument.Id).CurrentCount == 0)
								{
									_logger.Debug("Skipping locked document...");
									continue;
								}

								_logger.Info("Checking in document pending check-in request");
								if (!Utility.CheckFileAccess(foundDocument.Path, out var reason))
								{
									_logger.Info("Unable to open file {document_id} {file_path} {error_reason}",
										foundDocument.DocumentId, foundDocument.Path, reason);
									// A deleted local file cannot be uploaded, so the server
									// check-in happens without it and the record leaves the list.
									// The next pass then drops its queued id. Other access errors
									// keep the id queued.
									if (reason == ErrorReason.LocalFileRemoved)
									{
										_logger.Warn(
											"Local file requiring check-in has been removed, checking in without upload {document_id} {activity_id}",
											foundDocument.DocumentId, foundDocument.ActivityId);
										await CheckInNoUpload(documentApiRepository, foundDocument);
									}

									continue;
								}

								// Check-ins are collected and awaited together. Only the ids
								// reported as successful leave the queue.
								checkinTasks.Add(CheckIn(foundDocument));
							}
						}
						catch (Exception e)
						{
							_logger.Error(e, "Error checking in pending document");
						}

					var results = await Task.WhenAll(checkinTasks);
					foreach (var (activityId, success) in results)
						if (success)
							lock (_pendingCheckin) _pendingCheckin.Remove(activityId);

					_logger.Debug("Checking for modified documents");
					foreach (var document in Documents.Where(d => d.State == DocumentState.Editting).ToList())
					{
						using var scope = ScopeContext.PushProperty("document_id", document.DocumentId);
						_logger.Debug("Checking document");
						bool pendingCheckin;
						// A document queued for check-in is left to the queue, so this upload does
						// not race its CheckIn.
						lock (_pendingCheckin) pendingCheckin = _pendingCheckin.Contains(document.ActivityId);
						if (pendingCheckin)
						{
							_logger.Debug("Skipping document pending check-in");
							continue;
						}

						// Attempt to acquire lock
						var documentLock = GetDocumentLock(document.Id);
						// A zero timeout tries the lock without waiting; a busy document is
						// retried on the next pass.
						if (!await documentLock.WaitAsync(0, cancellationToken))
						{
							_logger.Warn("Cannot acquire lock, skipping...");
							continue;
						}

						try
						{
							if (!Utility.CheckFileAccess(document.Path, out var reason))
							{
								_logger.Debug("Unable to open file {file_path} {error_reason}", document.Path,
									reason);
								continue;
							}

							// The stored Hash is taken after each download and after each
							// successful upload. An equal hash therefore means no edits since the
							// last sync.
							var hash = Utility.GetFileSHA256Hash(document.Path);
							if (hash.Equals(document.Hash))
							{
								_logger.Debug("Document not modified");
								continue;
							}


							_logger.Debug("Document modified, uploading changes");

							try
							{
								// Uploading is shown during the transfer. The finally block
								// restores Editting and saves, whether the upload succeeded,
								// failed or threw. The hash moves forward only on success, so a
								// failed upload is retried on the next pass.
								document.State = DocumentState.Uploading;

								if (await UploadFile(documentApiRepository, document))
								{
									_logger.Debug("Updated document hash");
									document.Hash = hash;
									Upsert(document);
								}
								else
								{
									_logger.Debug("Document failed to upload");
								}
							}
							finally
							{
								document.State = DocumentState.Editting;
								Upsert(document);
							}
						}
						catch (Exception e)
						{
							_logger.Warn(e, "Error checking document for modification");
						}
						finally
						{
							// Runs on every path out of the try, including the continue
							// statements, so the semaphore is always released.
							documentLock.Release();
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error checking documents modified pending check-in");
			}

			await Task.Delay(_checkModifiedCheckInDelay, cancellationToken);
		}
	}

	/// <summary>
	/// Fetches the server record and sends the file's UTC last-write time, but only when the server
	/// already has a LastSavedOn that is older. A missing document or a null LastSavedOn sends
	/// nothing. "-1" stands in for the user id when no user is known.
	/// </summary>
	private static async Task UpdateLastSavedOn(DocumentApiRepository documentApiRepository,
		CheckedOutDocument checkedOutDocument)
	{
		var document = await documentApiRepository.GetById(checkedOutDocument.DocumentId, false);
		var lastWriteTime = File.GetLastWriteTimeUtc(checkedOutDocument.Path);
		// The server time is moved only forward. File times are cut to whole milliseconds first, so
		// for example 10:00:05.7004 does not count as newer than a stored 10:00:05.700.
		if (document?.LastSavedOn != null && lastWriteTime.TruncateMilliseconds() > document.LastSavedOn)
		{
			_logger.Debug("Updating document last_saved_on: {last_saved_on}", lastWriteTime);
			await documentApiRepository.UpdateDocumentLastSaved(checkedOutDocument.DocumentId,
				AuthenticationManager.User?.Id ?? "-1", lastWriteTime);
		}
	}

	/// <summary>
	/// Checks the activity in on the server without sending the file, then marks the record
	/// CheckedIn, removes it from the list and deletes the local file. The check-in time comes from
	/// documentActivity when one is given, otherwise from the local clock. The only caller here
	/// passes none. A failed delete is only logged.
	/// </summary>
	private static async Task CheckInNoUpload(DocumentApiRepository documentApiRepository, CheckedOutDocument checkedOutDocument, DocumentActivity documentActivity = null)
	{
		await documentApiRepository.CheckInDocument(checkedOutDocument.DocumentId, checkedOutDocument.ActivityId,
			AuthenticationManager.User, true);
		checkedOutDocument.CheckedIn = documentActivity?.CheckedInDate ?? DateTime.Now;
		checkedOutDocument.State = DocumentState.CheckedIn;
		Upsert(checkedOutDocument);
		App.UIDispatcher.Invoke(() => Documents.Remove(checkedOutDocument));

		_logger.Trace("Removing local file {document_path}", checkedOutDocument.Path);
		try
		{
			File.Delete(checkedOutDocument.Path);
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to delete file");
		}
	}

	/// <summary>
	/// LoginStatusChanged handler. On login it downloads pending documents and opens each one.
	/// </summary>
	private static async Task CheckPendingDownload(bool loggedIn, bool firstConnection)
	{
		_logger.Trace("Check pending download documents");
		if (loggedIn)
			await DownloadPendingDocuments(true);
	}

	/// <summary>
	/// Saves a new record in PendingMetadata, with the document id as a temporary Name until the
	/// metadata arrives, and downloads it right away when logged in. Offline it returns null and
	/// leaves the record for the download pass after the next login. count is stored as
	/// ActivityCount and later passed to document.GetFileName when the local path is built.
	/// Exceptions are logged and give null.
	/// </summary>
	public static async Task<CheckedOutDocument> CheckOut(string documentId, int? count)
	{
		if (_dbContext == null)
			throw new DatabaseException("Documents collections is uninitialized");

		using (ScopeContext.PushProperty("document_id", documentId))
		{
			_logger.Info("Checking out document {document_id}", documentId);
			LastUserActivity = DateTime.Now;
			try
			{
				// Store in db in pending state, downloadManager will check for these states and download them

				var checkedOutDocument = new CheckedOutDocument
				{
					State = DocumentState.PendingMetadata, DocumentId = documentId, Name = documentId,
					ActivityCount = count,
				};
				// This first Upsert inserts the record and adds it to Documents, so it appears in
				// the UI before any network call.
				Upsert(checkedOutDocument);

				return AuthenticationManager.IsLoggedIn
					? await DownloadPendingDocument(checkedOutDocument)
					: null;
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error checking out document");
			}

			return null;
		}
	}

	/// <summary>
	/// Advances one record by its State and returns the document ready to edit, or null.
	/// PendingMetadata fetches server metadata and fills in the record. PendingDownload goes
	/// straight to the download. Editting and Uploading return the record unchanged if its file
	/// exists, otherwise they download it again. Every other state returns null. Failures set Error
	/// with a reason, which RetryDocument and DownloadPendingDocuments later retry.
	/// </summary>
	private static async Task<CheckedOutDocument> DownloadPendingDocument(CheckedOutDocument checkedOutDocument, bool showNotification = true)
	{
		try
		{
			using (ScopeContext.PushProperties(new Dictionary<string, object>
			       {
				       { "document_id", checkedOutDocument.DocumentId },
				       { "activity_id", checkedOutDocument.ActivityId },
				       { "state", checkedOutDocument.State }
			       }))
			{
				var documentApiRepository = new DocumentApiRepository(AuthenticationManager.MetatronClient);

				switch (checkedOutDocument.State)
				{
					case DocumentState.PendingMetadata:
						_logger.Debug("Downloading document {document_id}", checkedOutDocument.DocumentId);
						Document document = null;
						try
						{
							document = await documentApiRepository.GetById(checkedOutDocument.DocumentId, false);
						}
						catch (Exception e)
						{
							_logger.Error(e, "Failed to fetch document from metatron");
						}

						if (document == null)
						{
							checkedOutDocument.State = DocumentState.Error;
							checkedOutDocument.ErrorReason = ErrorReason.MetadataFailed;
							Upsert(checkedOutDocument);
							if (showNotification)
								App.ShowNotification(string.Format(Resources.Error_downloading_document___0_,
									checkedOutDocument.Name));

							return null;
						}

						// The server must report the document as checked out with an activity id.
						// Otherwise there is no activity to track, and the record fails with
						// MetadataFailed.
						if (document.CheckedOutState is not { IsCheckedOut: true, ActivityId: not null })
						{
							_logger.Warn("Document not checked out or activity_id is null");
							checkedOutDocument.State = DocumentState.Error;
							checkedOutDocument.ErrorReason = ErrorReason.MetadataFailed;
							Upsert(checkedOutDocument);
							if (showNotification)
								App.ShowNotification(string.Format(Resources.Error_downloading_document___0_,
									checkedOutDocument.Name));

							return null;
						}

						// Check for existing checked-out document
						var existing = Documents.FirstOrDefault(e =>
							e.DocumentId == document.Id && e.ActivityId == document.CheckedOutState.ActivityId);
						if (existing != null)
						{
							var documentLock = GetDocumentLock(existing.Id);
							if (documentLock.CurrentCount == 0)
								_logger.Debug("Waiting for document lock...");

							await documentLock.WaitAsync();
							try
							{
								lock (_databaseLock)
								{
									_dbContext.Remove(checkedOutDocument);
									_dbContext.SaveChanges();
								}

								App.UIDispatcher.Invoke(() =>
								{
									checkedOutDocument.Icon = null;
									Documents.Remove(checkedOutDocument);
								});

								return existing;
							}
							finally
							{
								documentLock.Release();
							}
						}

						checkedOutDocument.ErrorReason = ErrorReason.None;
						checkedOutDocument.Name = document.Name;
						checkedOutDocument.DocumentId = document.Id;
						checkedOutDocument.State = DocumentState.PendingDownload;
						// The server's last check-out time is used when present, otherwise the
						// local time.
						checkedOutDocument.CheckedOut = document.CheckedOutState?.LastCheckedOut ?? DateTime.Now;
						checkedOutDocument.Path =
							Path.Combine(Options.CurrentOptions.DocumentPath,
								document.GetFileName(true, false, checkedOutDocument.ActivityCount));
						checkedOutDocument.VersionId = document.VersionId;
						// The pattern check above guarantees ActivityId is not null here.
						checkedOutDocument.ActivityId = (long)document.CheckedOutState.ActivityId;
						checkedOutDocument.ActivityType = document.CheckedOutState.ActivityType.Value;
						checkedOutDocument.DocumentType = document.DocumentType;

						Upsert(checkedOutDocument);
						break;

					case DocumentState.PendingDownload:
						break;

					case DocumentState.Editting:
					case DocumentState.Uploading:
						if (checkedOutDocument.FileExists)
						{
							_logger.Debug("Document already checked out {document_id}",
								checkedOutDocument.DocumentId);
							return checkedOutDocument;
						}

						// File no longer exists, redownload
						break;

					case DocumentState.Downloading:
						// Don't download (we've already started downloading)
						return null;

					default:
						return null;
				}

				// An existing file at the target path is never overwritten. The record fails with
				// LocalFileExists. An Editting record only reaches this point when its file is
				// missing, so it is not affected.
				if (checkedOutDocument.FileExists)
				{
					checkedOutDocument.State = DocumentState.Error;
					checkedOutDocument.ErrorReason = ErrorReason.LocalFileExists;
					Upsert(checkedOutDocument);
					if (showNotification)
						App.ShowNotification(string.Format(Resources.Error_downloading_document___0_,
							checkedOutDocument.Name));
					_logger.Warn("Check-out document with existing local file {path}",
						checkedOutDocument.Path);
					return null;
				}

				// Downloading is saved before the network call. A concurrent call for this record
				// then hits the Downloading case and returns null. If the process stops here,
				// Initialize turns the state back into PendingDownload.
				checkedOutDocument.State = DocumentState.Downloading;
				Upsert(checkedOutDocument);

				_logger.Debug("Downloading version {version_id} for document {document_id}",
					checkedOutDocument.VersionId, checkedOutDocument.DocumentId);
				// On a false result, DownloadFile has already set PendingDownload, and the lines
				// below replace it with Error and DownloadFailed. If DownloadFile throws, the
				// outer catch returns null and the record stays in PendingDownload.
				var success = await DownloadFile(documentApiRepository, checkedOutDocument);
				if (success)
					_logger.Trace("Downloaded file: {filename}", checkedOutDocument.Path);

				checkedOutDocument.State = success ? DocumentState.Editting : DocumentState.Error;
				if (checkedOutDocument.State == DocumentState.Error)
				{
					if (showNotification)
						App.ShowNotification(string.Format(Resources.Error_downloading_document___0_,
							checkedOutDocument.Name));
					checkedOutDocument.ErrorReason = ErrorReason.DownloadFailed;
				}

				Upsert(checkedOutDocument);

				// Icon is bound by the UI, so it is set on the dispatcher thread.
				App.UIDispatcher.Invoke(() =>
				{
					checkedOutDocument.Icon =
						Utility.GetFileIcon(checkedOutDocument.DocumentType.GetExtension());
				});

				if (checkedOutDocument.State == DocumentState.Editting)
					_logger.Debug("Checked out document {document_id}", checkedOutDocument.DocumentId);

				return checkedOutDocument;
			}
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Failed to download document");
		}

		return null;
	}

	/// <summary>
	/// Copies records from the old LiteDB file into the EF database, but only while the EF database
	/// is empty, so nothing is imported twice. If it is not empty the file is also not renamed, and
	/// the same check and warning repeat on each start. Any exception is logged and leaves the file
	/// in place, so the import is tried again on the next start.
	/// </summary>
	public static void MigrateLiteDB(string databasePath)
	{
		try
		{
			_logger.Info("Migrating database");
			if (_dbContext.Documents.Any())
			{
				_logger.Warn("Database contains documents, skipping migrate");
				return;
			}

			using var db = new LiteDatabase($"Filename={databasePath};Mode=Exclusive");

			try
			{
				// A failed checkpoint or rebuild is logged, and the import goes on with the file
				// as it is.
				db.Checkpoint();
				db.Rebuild();
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to checkpoint / rebuild database");
			}

			var documents = db.GetCollection<CheckedOutDocument>("documents");
			documents.EnsureIndex(x => x.Id);

			foreach (var vm in documents.FindAll())
			{
				// Records without a CheckedOutState are skipped. Missing values become -1 for the
				// activity, the desktop activity type and an empty Path.
				if (vm.Document?.CheckedOutState != null)
				{
					vm.ActivityId = vm.Document.CheckedOutState.ActivityId ?? -1;
					vm.ActivityType = vm.Document.CheckedOutState.ActivityType ?? DocumentActivityType.ZENMEREX_Desktop;
					vm.VersionId = vm.Document.VersionId;
					vm.DocumentType = vm.Document.DocumentType;
					if (vm.Path == null)
						vm.Path = string.Empty;
					_dbContext.Add(vm);
				}
			}

			_dbContext.SaveChanges();
			// Disposed explicitly rather than at the end of the using scope, because the Exclusive
			// connection must release the file before File.Move renames it.
			db.Dispose();

			File.Move(databasePath, databasePath + ".migrated");

			_logger.Info("Finished migrating documents {documentCount}", _dbContext.Documents.Count());
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Error migrating database");
		}
	}

	/// <summary>
	/// Uploads the file and checks the activity in, returning the activity id and a success flag
	/// that callers use to manage _pendingCheckin. A busy lock, being offline, an unreadable file
	/// and a failed upload all return false with the record still in Editting. A manual check-in
	/// calls CheckInDocument with false before the upload. Each successful upload is followed by
	/// the call with true.
	/// </summary>
	public static async Task<(long ActivityId, bool success)> CheckIn(CheckedOutDocument checkedOutDocument,
		bool manual = false)
	{
		var scope = ScopeContext.PushProperties(new Dictionary<string, object>
		{
			{ "document_id", checkedOutDocument.DocumentId },
			{ "activity_id", checkedOutDocument.ActivityId },
			{ "state", checkedOutDocument.State },
			{ "manual", manual }
		});

		try
		{
			// Attempt to acquire lock
			var documentLock = GetDocumentLock(checkedOutDocument.Id);
			// Zero wait: when an upload or another check-in holds this document, the call fails at
			// once and the caller retries later.
			if (!await documentLock.WaitAsync(0))
				return (checkedOutDocument.ActivityId, false);

			try
			{
				LastUserActivity = DateTime.Now;
				await AuthenticationManager.CheckDevice(false);

				// Cannot check-in while offline
				if (!AuthenticationManager.IsLoggedIn)
				{
					checkedOutDocument.CheckInErrorReason = ErrorReason.CheckinCurrentlyOffline;
					return (checkedOutDocument.ActivityId, success: false);
				}

				if (!Utility.CheckFileAccess(checkedOutDocument.Path, out var reason))
				{
					_logger.Info("Unable to access file for check-in {reason}", reason);
					// Only manual check-ins save the access reason; automatic ones leave
					// CheckInErrorReason unsaved.
					if (manual)
					{
						checkedOutDocument.CheckInErrorReason = reason;
						Upsert(checkedOutDocument);
					}

					return (checkedOutDocument.ActivityId, success: false);
				}

				checkedOutDocument.State = DocumentState.CheckinUploading;
				checkedOutDocument.CheckInErrorReason = ErrorReason.None;
				Upsert(checkedOutDocument);
				var documentApiRepository = new DocumentApiRepository(AuthenticationManager.MetatronClient);
				// Send updated date to metatron
				if (manual)
					await documentApiRepository.CheckInDocument(checkedOutDocument.DocumentId,
						checkedOutDocument.ActivityId,
						AuthenticationManager.User, false);

				if (!await UploadFile(documentApiRepository, checkedOutDocument))
				{
					checkedOutDocument.State = DocumentState.Editting;
					Upsert(checkedOutDocument);
					return (checkedOutDocument.ActivityId, success: false);
				}

				// Assuming upload was success, call checkin API and remove document
				var checkinDocument = await documentApiRepository.CheckInDocument(checkedOutDocument.DocumentId,
					checkedOutDocument.ActivityId, AuthenticationManager.User, true);

				// Only a non-null result without MsftDriveId completes the check-in locally. Any
				// other result records CheckinUnknownError and keeps the file, yet still returns
				// success true. A queued activity is therefore dropped from _pendingCheckin in
				// that case.
				if (checkinDocument != null && checkinDocument.MsftDriveId == null)
				{
					checkedOutDocument.CheckedIn = checkinDocument.CheckedInDate;
					checkedOutDocument.State = DocumentState.CheckedIn;
					Upsert(checkedOutDocument);
					App.UIDispatcher.Invoke(() => Documents.Remove(checkedOutDocument));

					_logger.Trace("Removing local file {document_path}", checkedOutDocument.Path);
					try
					{
						File.Delete(checkedOutDocument.Path);
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Failed to delete file");
					}

					_logger.Info("Document checked in");
				}
				else
				{
					_logger.Error("Error checking in document {document_id} {document_activity_id}",
						checkedOutDocument.DocumentId, checkedOutDocument.ActivityId);
					checkedOutDocument.CheckInErrorReason = ErrorReason.CheckinUnknownError;
				}

				return (checkedOutDocument.ActivityId, success: true);
			}
			catch (IOException e)
			{
				_logger.Error(e, "Failed to open file");
				// Two HRESULTs are mapped to specific reasons. Any other keeps the previous
				// reason.
				checkedOutDocument.CheckInErrorReason = (uint)e.HResult switch
				{
					0x80070002 => ErrorReason.LocalFileRemoved,
					0x80070020 => ErrorReason.FileInUse,
					_ => checkedOutDocument.CheckInErrorReason,
				};
				checkedOutDocument.State = DocumentState.Editting;
				Upsert(checkedOutDocument);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Failed to checkin document");
				// The record returns to Editting, so the modified-document loop goes on syncing
				// it.
				checkedOutDocument.State = DocumentState.Editting;
				Upsert(checkedOutDocument);
				checkedOutDocument.CheckInErrorReason = ErrorReason.CheckinUnknownError;
			}
			finally
			{
				// The semaphore is released on every path after it was acquired.
				if (checkedOutDocument.CheckInErrorReason != ErrorReason.None)
					_logger.Warn("Failed to check-in document {reason}", checkedOutDocument.CheckInErrorReason);
				documentLock.Release();
			}
		}
		finally
		{
			// The logging scope is created without using, so it is disposed here. That also covers
			// the early return when the lock was busy.
			scope?.Dispose();
		}

		// Reached only after one of the catch blocks above.
		return (checkedOutDocument.ActivityId, success: false);
	}

	/// <summary>
	/// Returns the semaphore for a local record Id, creating it on first use. The lookup and insert
	/// run under _documentLock, so no two semaphores exist for one Id.
	/// </summary>
	private static SemaphoreSlim GetDocumentLock(int checkedOutDocumentId)
	{
		lock (_documentLock)
		{
			if (_documentLocks.TryGetValue(checkedOutDocumentId, out var locker))
				return locker;

			// Document not locked
			_documentLocks.TryAdd(checkedOutDocumentId, new SemaphoreSlim(1));
			return _documentLocks[checkedOutDocumentId];
		}
	}

	/// <summary>
	/// Opens the file with FileShare.None. The open throws IOException while another process holds
	/// it, and CheckIn and the modified-document loop handle that exception. The server's
	/// last-saved time is updated only after a successful upload.
	/// </summary>
	private static async Task<bool> UploadFile(DocumentApiRepository documentApiRepository,
		CheckedOutDocument checkedOutDocument)
	{
		var file = File.Open(checkedOutDocument.Path, FileMode.Open, FileAccess.Read, FileShare.None);

		try
		{
			var uploadFormResponse = await documentApiRepository.GetUploadURL(checkedOutDocument.VersionId);
			bool result;
			// For supported types the whole file is copied into memory and the metadata added at
			// download is removed from that copy. The upload therefore carries the file without
			// it.
			if (DocumentXMLMetadata.IsSupportedType(checkedOutDocument))
			{
				using var memoryStream = new MemoryStream();
				await file.CopyToAsync(memoryStream);
				DocumentXMLMetadata.RemoveMetadata(checkedOutDocument, memoryStream);
				result = await UploadFileS3(uploadFormResponse, memoryStream);
			}
			else
			{
				result = await UploadFileS3(uploadFormResponse, file);
			}

			if (result)
				await UpdateLastSavedOn(documentApiRepository, checkedOutDocument);

			return result;
		}
		finally
		{
			if (file != null)
				await file.DisposeAsync();
		}
	}

	/// <summary>
	/// Posts a multipart form with the server-given fields first and the content last, as the part
	/// named "file". Only a 204 No Content response counts as success. Any other status or
	/// exception returns false.
	/// </summary>
	private static async Task<bool> UploadFileS3(UploadFormResponse uploadFormResponse, Stream stream)
	{
		// The stream is rewound because a MemoryStream from UploadFile is positioned at its end
		// after the copy.
		stream.Position = 0;
		using var client = AuthenticationManager.CreateHttpClient(Options.CurrentOptions);

		var multipartFormDataContent = new MultipartFormDataContent();
		foreach (var (key, value) in uploadFormResponse.Fields)
		{
			multipartFormDataContent.Add(new StringContent(value), key);
			_logger.Trace("Header: {key}", key);
		}

		multipartFormDataContent.Add(new StreamContent(stream), "file");

		// A 30 minute timeout allows large files.
		client.Timeout = TimeSpan.FromMinutes(30);
		try
		{
			var response =
				await client.PostAsync(uploadFormResponse.URL, multipartFormDataContent, CancellationToken.None);
			if (response.StatusCode != HttpStatusCode.NoContent)
			{
				using (ScopeContext.PushProperty("ErrorCode", response.StatusCode))
				{
					_logger.Error($"Upload failed, status code: {response.StatusCode}");
				}
			}

			return response.StatusCode == HttpStatusCode.NoContent;
		}
		catch (Exception e)
		{
			_logger.Error(e, "Failed to upload file");
		}

		return false;
	}

	/// <summary>
	/// Downloads the record's version to its Path, writes the document metadata and saves Editting
	/// with the new hash. A false download result sets PendingDownload and returns false.
	/// </summary>
	public static async Task<bool> DownloadFile(DocumentApiRepository documentApiRepository,
		CheckedOutDocument checkedOutDocument)
	{
		try
		{
			if (!Directory.Exists(Options.CurrentOptions.DocumentPath))
				Directory.CreateDirectory(Options.CurrentOptions.DocumentPath);

			// Fetch the download URL
			var downloadURL = await documentApiRepository.GetDownloadURL(checkedOutDocument.VersionId);

			// Prepare file stream for download
			// Attempt to write to the filename, if fail, abort
			if (checkedOutDocument.FileExists && !Utility.CheckFileAccess(checkedOutDocument.Path, out var reason) &&
			    reason != ErrorReason.LocalFileRemoved)
			{
				_logger.Warn("Local filename already in-use or access error {path}", checkedOutDocument.Path);
				checkedOutDocument.State = DocumentState.Error;
				Upsert(checkedOutDocument);
				return false;
			}

			var stream = new FileStream(checkedOutDocument.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			bool result;
			try
			{
				result = await DownloadFile(downloadURL, stream, checkedOutDocument);
				await stream.FlushAsync();
				// OpenOrCreate does not truncate, so the length is cut to what was written. For
				// example, a 10 KB old file replaced by 6 KB of data ends at 6 KB, not with 4 KB
				// of leftover bytes.
				stream.SetLength(stream.Position);

				if (!result)
				{
					checkedOutDocument.State = DocumentState.PendingDownload;
					Upsert(checkedOutDocument);
					return result;
				}
			}
			finally
			{
				if (stream != null)
					await stream.DisposeAsync();
			}

			// Set document metadata
			DocumentXMLMetadata.SetMetadata(checkedOutDocument);

			checkedOutDocument.State = DocumentState.Editting;
			// The hash is taken after SetMetadata has changed the file, so the modified-document
			// loop sees only later user edits as changes.
			checkedOutDocument.Hash = Utility.GetFileSHA256Hash(checkedOutDocument.Path);
			Upsert(checkedOutDocument);

			return result;
		}
		catch (Exception e)
		{
			_logger.Error(e, "Error downloading document");
			// After an exception the state goes back to PendingDownload, so the next pending pass
			// retries it, and the exception is rethrown to the caller.
			checkedOutDocument.State = DocumentState.PendingDownload;
			Upsert(checkedOutDocument);
			throw;
		}
	}


	/// <summary>
	/// Streams the response into the given stream and returns false on a failed status or any
	/// exception. ResponseHeadersRead starts copying before the whole body arrives.
	/// </summary>
	public static async Task<bool> DownloadFile(string url, Stream stream, CheckedOutDocument document)
	{
		using var client = AuthenticationManager.CreateHttpClient(Options.CurrentOptions);

		try
		{
			var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
			var totalBytes = response.Content.Headers.ContentLength;

			if (!response.IsSuccessStatusCode)
				return false;

			await using var streamToReadFrom = await response.Content.ReadAsStreamAsync();

			// Server did not include ContentLength header, copy an await for the entire stream
			if (totalBytes == null)
			{
				await streamToReadFrom.CopyToAsync(stream);
				return true;
			}

			// Download with progress (allows canceling)
			var buffer = new byte[16384];
			long totalBytesRead = 0;

			int bytesRead;
			while ((bytesRead = await streamToReadFrom.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0)
			{
				await stream.WriteAsync(buffer, 0, bytesRead);

				totalBytesRead += bytesRead;
				// Progress is the share of the expected length. For example, 8192 of 32768 bytes
				// gives 25.
				document.UploadDownloadProgress = (int)((totalBytesRead / (double)totalBytes) * 100);
			}

			return true;
		}
		catch (Exception e)
		{
			_logger.Error(e, "Failed to download file");
		}
		finally
		{
			// -1 is set on every exit, success or failure.
			document.UploadDownloadProgress = -1;
		}

		return false;
	}

	/// <summary>
	/// Downloads each record in PendingMetadata or PendingDownload one after another, opening each
	/// one when openWhenDownloaded is set. It then retries records that failed with DownloadFailed
	/// or MetadataFailed, without notifications. Both lists are taken before the running check, so
	/// a record that fails in this pass is not retried until the next call.
	/// </summary>
	public static async Task DownloadPendingDocuments(bool openWhenDownloaded)
	{
		var pendingDocuments = Documents.Where(e => new[]
				{ DocumentState.PendingMetadata, DocumentState.PendingDownload }.Contains(e.State))
			.ToList();

		// Check for documents in Error state that have DownloadFailed or MetadataFailed
		var errorDocuments = Documents.Where(e => new[]
				{ ErrorReason.DownloadFailed, ErrorReason.MetadataFailed }.Contains(e.ErrorReason))
			.ToList();

		if (_downloadPendingRunning)
			return;

		try
		{
			_downloadPendingRunning = true;
			foreach (var checkedOutDocument in pendingDocuments)
				using (ScopeContext.PushProperty("document_id", checkedOutDocument.DocumentId))
				{
					var document = await DownloadPendingDocument(checkedOutDocument);
					if (document != null && !string.IsNullOrEmpty(document.Path) && openWhenDownloaded)
						Utility.OpenWithDefaultProgram(document.Path);
				}

			foreach (var document in errorDocuments) await RetryDocument(document, false);
		}
		catch (Exception e)
		{
			_logger.Error(e);
		}
		finally
		{
			_downloadPendingRunning = false;
		}
	}

	/// <summary>
	/// Saves a record and adds it to Documents the first time it is seen. A positive Id means the
	/// record is already stored and is updated; otherwise it is added as new. Callers on background
	/// threads block until the dispatcher has inserted the record into the list.
	/// </summary>
	public static void Upsert(CheckedOutDocument document)
	{
		lock (_databaseLock)
		{
			// First time insert
			if (Documents.Contains(document) == false)
				App.UIDispatcher.Invoke(() =>
					Documents.AddSorted(document, new CheckedOutDateComparer()));

			if (document.Id > 0)
				_dbContext.Update(document);
			else
				_dbContext.Add(document);

			_dbContext.SaveChanges();
		}
	}

	/// <summary>
	/// Handles a server report that an activity is checked in. Only a local record with the same
	/// document and activity, not yet checked in and with no error, is checked in. A failed
	/// check-in queues the activity id once in _pendingCheckin.
	/// </summary>
	public static async Task NotifyCheckin(DocumentActivity documentActivity)
	{
		using var scope = ScopeContext.PushProperties(new Dictionary<string, object>
		{
			{ "document_id", documentActivity.DocumentId }, { "activity_id", documentActivity.Id ?? -1 }
		});

		var document = Documents.FirstOrDefault(e =>
			e.DocumentId == documentActivity.DocumentId && e.ActivityId == documentActivity.Id &&
			e.CheckedIn == null &&
			e.ErrorReason == ErrorReason.None);

		if (document == null)
		{
			_logger.Debug("Received check-in notification but document not present or error state");
			return;
		}

		var (activityId, success) = await CheckIn(document);
		if (!success) _logger.Debug("Check-in not successful, adding to pending checkin list");

		lock (_pendingCheckin)
			if (!success && !_pendingCheckin.Contains(activityId)) _pendingCheckin.Add(activityId);
	}

	/// <summary>
	/// Starting again from PendingMetadata repeats the full metadata fetch, including the
	/// duplicate-entry check, before any download.
	/// </summary>
	public static async Task RetryDocument(CheckedOutDocument document, bool showNotifications = true)
	{
		// Reset state and try again
		document.ErrorReason = ErrorReason.None;
		document.State = DocumentState.PendingMetadata;
		Upsert(document);
		await DownloadPendingDocument(document, showNotifications);
	}

	/// <summary>
	/// Drops a document locally without any server check-in, optionally deleting its file. If the
	/// file should be deleted but cannot be opened, a message is shown and nothing changes.
	/// </summary>
	public static void RemoveDocument(CheckedOutDocument document, bool deleteFile = false)
	{
		using (ScopeContext.PushProperties(new Dictionary<string, object>
			   {
				   { "document_id", document.DocumentId },
				   { "activity_id", document.ActivityId },
				   { "state", document.State },
				   { "delete_file", deleteFile }
			   }))
		{
			if (File.Exists(document.Path) && deleteFile &&
			    !Utility.CheckFileAccess(document.Path, out var reason))
			{
				var message = Resources.Error_accessing_file__ensure_file_is_not_in_use_and_file_permissions_are_correct_and_try_again___;
				// The default message is for access errors and any other reason; a file in use gets
				// the in-use one.
				if (reason == ErrorReason.FileInUse)
					message = Resources.File_currently_in_use__close_the_file_and_try_again;
				System.Windows.MessageBox.Show(
					message,
					Resources.Application_Name, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			_logger.Warn("Document removed without check-in {document_id}", document.DocumentId);
			// Upsert document checkin date and set local state
			document.CheckedIn = DateTime.Now;
			document.State = DocumentState.CheckedIn;
			Upsert(document);

			if (deleteFile && File.Exists(document.Path))
				try
				{
					// A failed delete is only logged; the record is still removed from the list.
					File.Delete(document.Path);
				}
				catch (Exception e)
				{
					_logger.Error(e, "Unable to delete file");
				}

			App.UIDispatcher.Invoke(() =>
			{
				document.Icon = null;
				Documents.Remove(document);
			});
		}
	}
}
