/*
 * Creates and opens single-file SQLite project databases, and each returned session holds a
 * per-path lock for as long as it lives. Creation checks the path and title, takes the lock, and
 * builds the database under a staging name. It inserts the project row, one glyph row per charset
 * entry and the export profile row, checks integrity, then moves the file onto the final path and
 * reopens it there. Opening takes the lock, adds the reference_font_profile table if it is absent,
 * checks integrity and user_version, range-checks the project row, then validates every glyph,
 * stroke and erase-event row against the bundled charset and the point budget. The async variants
 * run only the database work on a worker thread; if that work fails, the lock is released through
 * the caller's synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Core.Serialization;
using MAKIMOJI.Core.Services;

namespace MAKIMOJI.Persistence.Sqlite
{
    /// <summary>
    /// Holds no state of its own; every call works only with the connection and lock that the call
    /// itself creates.
    /// </summary>
    public static class ProjectRepository
    {
        /// <summary>
        /// Manifest resource name of the schema script; ExecuteSchema throws
        /// InvalidOperationException if the assembly holds no resource with exactly this name.
        /// </summary>
        private const string SchemaResourceName = "MAKIMOJI.Persistence.Resources.schema.sql";

        /// <summary>
        /// If CreateNewCore throws, the lock is disposed here and the exception is rethrown
        /// unchanged; on success ownership of the lock passes to the returned ProjectSession.
        /// </summary>
        public static ProjectSession CreateNew(string projectPath, string title)
        {
            string fullPath = ValidateProjectPath(projectPath);
            ValidateProjectTitle(title);
            PrepareProjectDirectory(fullPath);
            EnsureProjectDoesNotExist(fullPath);
            // The lock is taken only after all argument and existence checks pass, so those
            // failures never acquire it and need no cleanup.
            ProjectLock projectLock = ProjectLock.Acquire(fullPath);
            try { return CreateNewCore(fullPath, title, projectLock); }
            catch { projectLock.Dispose(); throw; }
        }

        /// <summary>
        /// The single-file handoff remains awaited on the UI context; only file
        /// and SQLite work run on a worker thread.  That preserves pinned-mutex
        /// ownership while keeping first paint responsive.
        /// </summary>
        public static Task<ProjectSession> CreateNewAsync(
            string projectPath,
            string title,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The context is captured on the calling thread before anything else; a thread without
            // one gets InvalidOperationException before any path check or lock.
            SynchronizationContext lockOwnerContext = RequireLockOwnerContext();
            string fullPath = ValidateProjectPath(projectPath);
            ValidateProjectTitle(title);
            PrepareProjectDirectory(fullPath);
            EnsureProjectDoesNotExist(fullPath);
            // Validation and lock acquisition run synchronously here, so their exceptions are
            // thrown directly to the caller rather than through the returned task.
            ProjectLock projectLock = ProjectLock.Acquire(fullPath);
            // On success the session owns the lock; on failure or cancellation the worker posts
            // the lock's disposal back to lockOwnerContext.
            return RunWithOwnedLockAsync(
                delegate { return CreateNewCore(fullPath, title, projectLock); },
                projectLock,
                lockOwnerContext,
                cancellationToken);
        }

        public static ProjectSession Open(string projectPath)
        {
            string fullPath = ValidateProjectPath(projectPath);
            // A missing file fails before the lock is taken, so no lock needs releasing.
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("The MAKIMOJI project was not found.", fullPath);
            }

            ProjectLock projectLock = ProjectLock.Acquire(fullPath);
            // OpenCore has already mapped the failure to a project exception; this catch only
            // disposes the lock before rethrowing.
            try { return OpenCore(fullPath, projectLock); }
            catch { projectLock.Dispose(); throw; }
        }

        /// <summary>
        /// Performs only file and SQLite work on a worker thread.  Named-mutex
        /// ownership stays with the UI context and is released by a posted
        /// callback, avoiding the .NET named-mutex thread-owner restriction.
        /// </summary>
        public static Task<ProjectSession> OpenAsync(
            string projectPath,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Captured first, on the calling thread, so a call without a synchronization context
            // fails before touching the file system.
            SynchronizationContext lockOwnerContext = RequireLockOwnerContext();
            string fullPath = ValidateProjectPath(projectPath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("The MAKIMOJI project was not found.", fullPath);
            }

            // Acquired on the calling thread, which is the thread of lockOwnerContext;
            // ReleaseLockOnOwnerThread relies on this to dispose it there.
            ProjectLock projectLock = ProjectLock.Acquire(fullPath);
            return RunWithOwnedLockAsync(
                delegate { return OpenCore(fullPath, projectLock); },
                projectLock,
                lockOwnerContext,
                cancellationToken);
        }

        /// <summary>
        /// Example staging name: for "D:\work\a.mkmj" it is "D:\work\a.mkmj.creating-" plus 32 hex
        /// digits plus ".mkmj". It sits in the same directory, and the fresh GUID keeps concurrent
        /// attempts from colliding.
        /// </summary>
        private static ProjectSession CreateNewCore(
            string fullPath, string title, ProjectLock projectLock)
        {
            SQLiteConnection connection = null;
            string staging = fullPath + ".creating-" + Guid.NewGuid().ToString("N") + ".mkmj";
            // Tracks whether the move has succeeded, so the catch deletes the final path only when
            // this call put the file there, for example when the reopen fails.
            bool published = false;

            try
            {
                // Keep the permanent path absent until a complete SQLite file is
                // ready.  Publishing with File.Move is atomic on the local NTFS
                // volume, so a crash cannot leave a file that open() accepts.
                using (new FileStream(staging, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Reserve the staging name without publishing it early.
                }

                // The database is built inside the reserved, empty staging file, not at the final
                // path.
                connection = SqliteBootstrap.CreateConnection(staging);
                connection.Open();
                SqliteBootstrap.ApplySafePragmas(connection);
                // VerifyIntegrity later demands user_version 1 and all seven named tables, so the
                // embedded script must produce both or creation fails before publishing.
                ExecuteSchema(connection);

                ProjectInfo projectInfo = CreateInitialProjectInfo(title);
                // CharsetVersion comes from the ProjectInfo built just above, so the glyph rows
                // match the charset that Open will validate against.
                InsertInitialData(connection, projectInfo);
                // Applies the same checks that Open applies, so a staging file that Open would
                // reject is never published.
                VerifyIntegrity(connection, staging);
                // Closed and nulled before the move, so the file has no open handle from this call
                // and the catch will not dispose it a second time.
                connection.Dispose();
                connection = null;

                // File.Move throws if fullPath already exists, so a file created at that path
                // after EnsureProjectDoesNotExist makes creation fail and the staging copy is
                // deleted.
                File.Move(staging, fullPath);
                published = true;

                // The session receives this second connection, opened at the published path,
                // rather than the one used for building.
                connection = SqliteBootstrap.CreateConnection(fullPath);
                connection.Open();
                SqliteBootstrap.ApplySafePragmas(connection);
                return new ProjectSession(fullPath, connection, projectLock, projectInfo);
            }
            catch
            {
                // The connection is disposed first so its handle is gone before the files are
                // deleted. TryDelete skips absent files, so deleting staging after a successful
                // move does nothing.
                connection?.Dispose();
                TryDelete(staging);
                if (published) TryDelete(fullPath);
                throw;
            }
        }

        /// <summary>
        /// Deletes only if the file exists and swallows every error, so cleanup never replaces the
        /// exception the caller is about to rethrow.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* The original failure remains authoritative. */ }
        }

        private static ProjectSession OpenCore(string fullPath, ProjectLock projectLock)
        {
            SQLiteConnection connection = null;
            try
            {
                connection = SqliteBootstrap.CreateConnection(fullPath);
                connection.Open();
                EnsureReferenceFontProfileTable(connection);
                VerifyIntegrity(connection, fullPath);
                ProjectInfo projectInfo = ReadAndValidateProjectInfo(connection, fullPath);
                ValidateProjectContent(connection, fullPath, projectInfo.CharsetVersion);
                SqliteBootstrap.ApplySafePragmas(connection);
                return new ProjectSession(fullPath, connection, projectLock, projectInfo);
            }
            catch (UnsupportedProjectVersionException)
            {
                DisposeFailedConnection(connection);
                throw;
            }
            catch (ProjectPersistenceException)
            {
                DisposeFailedConnection(connection);
                throw;
            }
            catch (Exception ex)
            {
                DisposeFailedConnection(connection);
                throw new ProjectCorruptException(fullPath, ex);
            }
        }

        /// <summary>
        /// Returns the current context or throws; null is never returned.
        /// </summary>
        private static SynchronizationContext RequireLockOwnerContext()
        {
            return SynchronizationContext.Current
                ?? throw new InvalidOperationException(
                    "Async project open/create requires a synchronization context for named-mutex cleanup.");
        }

        /// <summary>
        /// The token is not given to Task.Run. It is checked once, inside the delegate, before the
        /// operation starts, and is not observed while the database work runs. On success the lock
        /// is left alone because the session owns it.
        /// </summary>
        private static Task<T> RunWithOwnedLockAsync<T>(
            Func<T> operation,
            ProjectLock projectLock,
            SynchronizationContext lockOwnerContext,
            CancellationToken cancellationToken)
        {
            return Task.Run(delegate
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return operation();
                }
                catch
                {
                    // Errors from the release are swallowed, so the exception rethrown below is
                    // always the operation's own failure.
                    try { ReleaseLockOnOwnerThread(projectLock, lockOwnerContext); }
                    catch { }
                    throw;
                }
            });
        }

        /// <summary>
        /// Posts Dispose to the captured context and blocks the worker until it has run, so the
        /// task does not fail until the lock is released. The owner context must stay free to run
        /// posted work while the task is pending; blocking it on this task would keep the callback,
        /// and so this wait, from ever finishing.
        /// </summary>
        private static void ReleaseLockOnOwnerThread(
            ProjectLock projectLock,
            SynchronizationContext lockOwnerContext)
        {
            // Carries the outcome of the posted Dispose back to the waiting worker thread.
            TaskCompletionSource<bool> release = new TaskCompletionSource<bool>();
            lockOwnerContext.Post(
                delegate
                {
                    try
                    {
                        projectLock.Dispose();
                        release.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        // A Dispose failure is rethrown by the wait below on the worker, where
                        // RunWithOwnedLockAsync swallows it.
                        release.TrySetException(ex);
                    }
                },
                null);
            release.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only titles; an accepted title is stored as given,
        /// untrimmed.
        /// </summary>
        private static void ValidateProjectTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("A project title is required.", "title");
            }
        }

        /// <summary>
        /// Creates any missing parent directories; CreateDirectory on an existing directory does
        /// nothing. The empty check covers a path whose directory part comes back null or empty.
        /// </summary>
        private static void PrepareProjectDirectory(string fullPath)
        {
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Fails early so an existing project is never overwritten; CreateNewCore's File.Move
        /// repeats this check at publish time.
        /// </summary>
        private static void EnsureProjectDoesNotExist(string fullPath)
        {
            if (File.Exists(fullPath))
                throw new ProjectAlreadyExistsException(fullPath);
        }

        /// <summary>
        /// Relative paths are resolved against the current directory. The extension must equal
        /// ProjectFormat.ProjectExtension, ignoring case: "proj.MKMJ" passes, but "proj.mkmj.bak"
        /// fails because its extension is ".bak".
        /// </summary>
        private static string ValidateProjectPath(string projectPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                throw new ArgumentException("A project path is required.", "projectPath");
            }

            string fullPath = Path.GetFullPath(projectPath);
            if (!string.Equals(Path.GetExtension(fullPath), ProjectFormat.ProjectExtension, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("MAKIMOJI project files must use the .mkmj extension.", "projectPath");
            }

            return fullPath;
        }

        /// <summary>
        /// A single timestamp makes CreatedUtc and UpdatedUtc equal. The defaults of opacity 0.15
        /// and strength 35 lie inside the ranges that ReadAndValidateProjectInfo enforces (0 to
        /// 0.5, 0 to 100).
        /// </summary>
        private static ProjectInfo CreateInitialProjectInfo(string title)
        {
            DateTime now = DateTime.UtcNow;
            return new ProjectInfo
            {
                ProjectUuid = Guid.NewGuid(),
                Title = title,
                FormatVersion = ProjectFormat.CurrentVersion,
                CharsetVersion = ProjectFormat.CurrentCharsetVersion,
                CreatedUtc = now,
                UpdatedUtc = now,
                AppVersion = ProjectFormat.AppVersion,
                ReferenceFont = "Yu Gothic",
                ReferenceOpacity = 0.15,
                CorrectionStrength = 35,
                DefaultBrushWidth = ProjectFormat.DefaultBrushWidth,
                PressureEnabled = true,
                LastPreviewText = string.Empty
            };
        }

        /// <summary>
        /// The whole script is read and sent as one command text, so it must run as it stands on an
        /// empty database.
        /// </summary>
        private static void ExecuteSchema(SQLiteConnection connection)
        {
            Assembly assembly = typeof(ProjectRepository).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(SchemaResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The embedded MAKIMOJI schema is missing.");
                }

                using (StreamReader reader = new StreamReader(stream))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = reader.ReadToEnd();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// IF NOT EXISTS makes this a no-op on files that already have the table. It runs in
        /// autocommit, so the table is created before any check can reject the file.
        /// </summary>
        private static void EnsureReferenceFontProfileTable(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"
                    CREATE TABLE IF NOT EXISTS reference_font_profile (
                        category_key TEXT PRIMARY KEY,
                        font_name TEXT NOT NULL,
                        updated_utc TEXT NOT NULL
                    );";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// All three inserts run in one transaction, so a failure leaves no partial rows. The
        /// charset loads before the transaction starts, so a loader failure writes nothing.
        /// </summary>
        private static void InsertInitialData(SQLiteConnection connection, ProjectInfo projectInfo)
        {
            CharsetDefinition charset = CharsetLoader.Load(projectInfo.CharsetVersion);
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // singleton_id is fixed at 1 because ReadAndValidateProjectInfo selects
                        // only that row.
                        command.CommandText = @"
                            INSERT INTO project (
                                singleton_id, project_uuid, title, format_version, charset_version,
                                created_utc, updated_utc, app_version, reference_font, reference_opacity,
                                correction_strength, default_brush_width, pressure_enabled, last_preview_text)
                            VALUES (1, @projectUuid, @title, @formatVersion, @charsetVersion,
                                @createdUtc, @updatedUtc, @appVersion, @referenceFont, @referenceOpacity,
                                @correctionStrength, @defaultBrushWidth, @pressureEnabled, @lastPreviewText);";
                        // Stored in "D" form, for example 36 characters with hyphens, which
                        // Guid.TryParse accepts when the project is read.
                        command.Parameters.AddWithValue("@projectUuid", projectInfo.ProjectUuid.ToString("D"));
                        command.Parameters.AddWithValue("@title", projectInfo.Title);
                        command.Parameters.AddWithValue("@formatVersion", projectInfo.FormatVersion);
                        command.Parameters.AddWithValue("@charsetVersion", projectInfo.CharsetVersion);
                        command.Parameters.AddWithValue("@createdUtc", FormatUtc(projectInfo.CreatedUtc));
                        command.Parameters.AddWithValue("@updatedUtc", FormatUtc(projectInfo.UpdatedUtc));
                        command.Parameters.AddWithValue("@appVersion", projectInfo.AppVersion);
                        command.Parameters.AddWithValue("@referenceFont", projectInfo.ReferenceFont);
                        command.Parameters.AddWithValue("@referenceOpacity", projectInfo.ReferenceOpacity);
                        command.Parameters.AddWithValue("@correctionStrength", projectInfo.CorrectionStrength);
                        command.Parameters.AddWithValue("@defaultBrushWidth", projectInfo.DefaultBrushWidth);
                        // Stored as 1 or 0; on read, any nonzero value counts as true.
                        command.Parameters.AddWithValue("@pressureEnabled", projectInfo.PressureEnabled ? 1 : 0);
                        command.Parameters.AddWithValue("@lastPreviewText", projectInfo.LastPreviewText);
                        command.ExecuteNonQuery();
                    }

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
                            INSERT INTO glyph (codepoint, status, manual_translate_x, manual_translate_y, manual_scale)
                            VALUES (@codepoint, 0, 0, 0, 1);";
                        // One command is reused and only the codepoint value changes per row. The
                        // fixed defaults (status 0, no translation, scale 1) pass the ranges
                        // ValidateProjectContent checks. A malformed charset entry throws from
                        // ParseCodepoint and rolls everything back.
                        SQLiteParameter codepointParameter = command.Parameters.Add("@codepoint", DbType.Int32);
                        foreach (string entry in charset.ManualOrder)
                        {
                            codepointParameter.Value = ParseCodepoint(entry);
                            command.ExecuteNonQuery();
                        }
                    }

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // A single export profile row, with the same timestamp as the project row.
                        command.CommandText = "INSERT INTO export_profile (singleton_id, updated_utc) VALUES (1, @updatedUtc);";
                        command.Parameters.AddWithValue("@updatedUtc", FormatUtc(projectInfo.UpdatedUtc));
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch
                {
                    // A rollback failure is swallowed so the original insert error is the one
                    // rethrown.
                    try { transaction.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// integrity_check returns the single row "ok" when the file is sound; ExecuteScalar reads
        /// only the first row, so only the first reported problem reaches the message.
        /// </summary>
        private static void VerifyIntegrity(SQLiteConnection connection, string fullPath)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check;";
                string integrity = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("SQLite integrity_check returned: " + integrity);
                }
            }

            int userVersion;
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA user_version;";
                userVersion = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            // The schema version must be exactly 1. This check runs before the table check, so a
            // mismatched file raises UnsupportedProjectVersionException, which OpenCore passes
            // through unwrapped.
            if (userVersion != 1)
            {
                throw new UnsupportedProjectVersionException(fullPath, userVersion);
            }

            // Each table found is removed from this set, and names compare ignoring case. A file
            // holding only project and glyph would leave five names, all listed in the error.
            HashSet<string> requiredTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "project", "glyph", "stroke", "erase_event", "edit_event", "export_profile", "reference_font_profile"
            };

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        requiredTables.Remove(Convert.ToString(reader["name"], CultureInfo.InvariantCulture) ?? string.Empty);
                    }
                }
            }

            if (requiredTables.Count != 0)
            {
                throw new InvalidDataException("Required MAKIMOJI tables are missing: " + string.Join(", ", requiredTables));
            }
        }

        /// <summary>
        /// Reads only the singleton_id 1 row. The format version is checked first so newer files
        /// are reported as unsupported rather than corrupt. A NULL text column converts to an empty
        /// string and fails the metadata check below.
        /// </summary>
        private static ProjectInfo ReadAndValidateProjectInfo(SQLiteConnection connection, string fullPath)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT project_uuid, title, format_version, charset_version, created_utc,
                           updated_utc, app_version, reference_font, reference_opacity,
                           correction_strength, default_brush_width, pressure_enabled, last_preview_text
                    FROM project
                    WHERE singleton_id = 1;";

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidDataException("The project singleton row is missing.");
                    }

                    // A NULL here makes Convert.ToInt32 throw, which OpenCore turns into
                    // ProjectCorruptException.
                    int formatVersion = Convert.ToInt32(reader["format_version"], CultureInfo.InvariantCulture);
                    if (formatVersion != ProjectFormat.CurrentVersion)
                    {
                        throw new UnsupportedProjectVersionException(fullPath, formatVersion);
                    }

                    int charsetVersion = Convert.ToInt32(reader["charset_version"], CultureInfo.InvariantCulture);
                    if (!CharsetLoader.IsSupportedVersion(charsetVersion))
                    {
                        throw new InvalidDataException("The project charset version is unsupported.");
                    }

                    string projectUuidText = Convert.ToString(reader["project_uuid"], CultureInfo.InvariantCulture) ?? string.Empty;
                    Guid projectUuid;
                    if (!Guid.TryParse(projectUuidText, out projectUuid))
                    {
                        throw new InvalidDataException("The project UUID is invalid.");
                    }

                    string title = Convert.ToString(reader["title"], CultureInfo.InvariantCulture) ?? string.Empty;
                    string referenceFont = Convert.ToString(reader["reference_font"], CultureInfo.InvariantCulture) ?? string.Empty;
                    string previewText = Convert.ToString(reader["last_preview_text"], CultureInfo.InvariantCulture) ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(referenceFont))
                    {
                        throw new InvalidDataException("Required project metadata is missing.");
                    }
                    if (!ProjectFormat.IsValidPreviewText(previewText))
                        throw new InvalidDataException("The stored preview text is invalid or exceeds the v1 safety limit.");

                    double referenceOpacity = Convert.ToDouble(reader["reference_opacity"], CultureInfo.InvariantCulture);
                    int correctionStrength = Convert.ToInt32(reader["correction_strength"], CultureInfo.InvariantCulture);
                    double defaultBrushWidth = Convert.ToDouble(reader["default_brush_width"], CultureInfo.InvariantCulture);
                    // Bounds are inclusive: an opacity of 0.5 passes, 0.6 fails, and a strength of
                    // 101 fails. The brush width must lie within ProjectFormat's minimum and
                    // maximum.
                    if (referenceOpacity < 0 || referenceOpacity > 0.5 ||
                        correctionStrength < 0 || correctionStrength > 100 ||
                        defaultBrushWidth < ProjectFormat.MinimumBrushWidth || defaultBrushWidth > ProjectFormat.MaximumBrushWidth)
                    {
                        throw new InvalidDataException("Project settings are outside the v1 validation range.");
                    }

                    return new ProjectInfo
                    {
                        ProjectUuid = projectUuid,
                        Title = title,
                        FormatVersion = formatVersion,
                        CharsetVersion = charsetVersion,
                        CreatedUtc = ParseUtc(reader["created_utc"]),
                        UpdatedUtc = ParseUtc(reader["updated_utc"]),
                        AppVersion = Convert.ToString(reader["app_version"], CultureInfo.InvariantCulture) ?? string.Empty,
                        ReferenceFont = referenceFont,
                        ReferenceOpacity = referenceOpacity,
                        CorrectionStrength = correctionStrength,
                        DefaultBrushWidth = defaultBrushWidth,
                        PressureEnabled = Convert.ToInt32(reader["pressure_enabled"], CultureInfo.InvariantCulture) != 0,
                        LastPreviewText = previewText
                    };
                }
            }
        }

        /// <summary>
        /// Builds the expected codepoint set from the project's own charset version, then requires
        /// each glyph row's codepoint to be in that set and to appear only once. Because every
        /// accepted row is both expected and unique, equal counts afterwards mean the two sets are
        /// identical: with 10 charset entries, 9 rows fail the count check.
        /// </summary>
        private static void ValidateProjectContent(SQLiteConnection connection, string fullPath, int charsetVersion)
        {
            CharsetDefinition charset = CharsetLoader.Load(charsetVersion);
            HashSet<int> expectedCodepoints = new HashSet<int>();
            foreach (string entry in charset.ManualOrder)
            {
                expectedCodepoints.Add(ParseCodepoint(entry));
            }

            HashSet<int> actualCodepoints = new HashSet<int>();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT codepoint, status, manual_translate_x, manual_translate_y,
                           manual_scale, correction_override
                    FROM glyph;";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int codepoint = Convert.ToInt32(reader["codepoint"], CultureInfo.InvariantCulture);
                        if (!expectedCodepoints.Contains(codepoint) || !actualCodepoints.Add(codepoint))
                        {
                            throw new InvalidDataException("The project contains an unexpected or duplicate glyph row.");
                        }

                        int status = Convert.ToInt32(reader["status"], CultureInfo.InvariantCulture);
                        double translateX = Convert.ToDouble(reader["manual_translate_x"], CultureInfo.InvariantCulture);
                        double translateY = Convert.ToDouble(reader["manual_translate_y"], CultureInfo.InvariantCulture);
                        double scale = Convert.ToDouble(reader["manual_scale"], CultureInfo.InvariantCulture);
                        int? correctionOverride = reader["correction_override"] == DBNull.Value
                            ? (int?)null
                            : Convert.ToInt32(reader["correction_override"], CultureInfo.InvariantCulture);
                        // Allowed values: status 0 to 2, translations any finite number, scale
                        // from 0.25 to 4.0 inclusive, and a correction override that is NULL or
                        // from 0 to 100.
                        if (status < 0 || status > 2 ||
                            double.IsNaN(translateX) || double.IsInfinity(translateX) ||
                            double.IsNaN(translateY) || double.IsInfinity(translateY) ||
                            scale < 0.25 || scale > 4.0 || double.IsNaN(scale) || double.IsInfinity(scale) ||
                            (correctionOverride.HasValue && (correctionOverride.Value < 0 || correctionOverride.Value > 100)))
                        {
                            throw new InvalidDataException("The project contains an invalid glyph transform or status.");
                        }
                    }
                }
            }

            if (actualCodepoints.Count != expectedCodepoints.Count)
            {
                throw new InvalidDataException("The project glyph set does not match the bundled charset.");
            }

            // Row counts per glyph are checked before any blob is read, so an oversized glyph is
            // rejected without decoding its data.
            ValidateChildRowCounts(connection, "stroke", "glyph_codepoint", ProjectFormat.MaximumStrokesPerGlyph, expectedCodepoints);
            ValidateChildRowCounts(connection, "erase_event", "glyph_codepoint", ProjectFormat.MaximumEraseEventsPerGlyph, expectedCodepoints);
            // A single running total spans both strokes and erase events, and the whole project is
            // held to one point budget.
            int totalPoints = 0;
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT glyph_codepoint, device_kind, base_width, has_pressure, points_blob
                    FROM stroke;";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int codepoint = Convert.ToInt32(reader["glyph_codepoint"], CultureInfo.InvariantCulture);
                        int deviceKind = Convert.ToInt32(reader["device_kind"], CultureInfo.InvariantCulture);
                        float baseWidth = Convert.ToSingle(reader["base_width"], CultureInfo.InvariantCulture);
                        int hasPressure = Convert.ToInt32(reader["has_pressure"], CultureInfo.InvariantCulture);
                        // Device kind must be 0 or 1 and has_pressure must be 0 or 1; kind 0 is
                        // also not allowed to carry pressure.
                        if (!expectedCodepoints.Contains(codepoint) ||
                            (deviceKind != 0 && deviceKind != 1) ||
                            baseWidth < ProjectFormat.MinimumBrushWidth || baseWidth > ProjectFormat.MaximumBrushWidth || float.IsNaN(baseWidth) || float.IsInfinity(baseWidth) ||
                            (hasPressure != 0 && hasPressure != 1) ||
                            (deviceKind == 0 && hasPressure != 0))
                        {
                            throw new InvalidDataException("The project contains invalid stroke metadata.");
                        }

                        // The "as" cast yields null for NULL or non-blob values such as text, and
                        // both are reported as a missing blob.
                        byte[] pointsBlob = reader["points_blob"] as byte[];
                        if (pointsBlob == null) throw new InvalidDataException("A stroke point blob is missing.");
                        // Each blob is fully decoded to count its points; a decode error becomes
                        // ProjectCorruptException in OpenCore.
                        totalPoints = AddPointCount(totalPoints, InkPointBlobCodec.Decode(pointsBlob).Count);
                    }
                }
            }

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT glyph_codepoint, eraser_radius, path_blob
                    FROM erase_event;";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int codepoint = Convert.ToInt32(reader["glyph_codepoint"], CultureInfo.InvariantCulture);
                        float radius = Convert.ToSingle(reader["eraser_radius"], CultureInfo.InvariantCulture);
                        // The radius must be strictly positive and finite; there is no upper
                        // bound.
                        if (!expectedCodepoints.Contains(codepoint) ||
                            radius <= 0 || float.IsNaN(radius) || float.IsInfinity(radius))
                        {
                            throw new InvalidDataException("The project contains invalid erase-event metadata.");
                        }

                        byte[] pathBlob = reader["path_blob"] as byte[];
                        if (pathBlob == null) throw new InvalidDataException("An erase path blob is missing.");
                        totalPoints = AddPointCount(totalPoints, InkPointBlobCodec.Decode(pathBlob).Count);
                    }
                }
            }
        }

        /// <summary>
        /// Table and column names are joined into the SQL text, and both callers pass only fixed
        /// literals. Glyphs with no child rows produce no group and pass. If the maximum were 3, a
        /// glyph with 4 rows would fail, as would any group whose codepoint is not in the charset.
        /// </summary>
        private static void ValidateChildRowCounts(
            SQLiteConnection connection,
            string tableName,
            string codepointColumn,
            int maximumPerGlyph,
            HashSet<int> expectedCodepoints)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + codepointColumn + ", COUNT(*) FROM " + tableName + " GROUP BY " + codepointColumn + ";";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int codepoint = Convert.ToInt32(reader[0], CultureInfo.InvariantCulture);
                        int count = Convert.ToInt32(reader[1], CultureInfo.InvariantCulture);
                        if (!expectedCodepoints.Contains(codepoint) || count > maximumPerGlyph)
                        {
                            throw new InvalidDataException("The project contains too many or unexpected child rows.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// checked stops the sum from wrapping to a negative number that could slip past the
        /// budget. The limit is tested after each addition, so the error comes at the first blob
        /// that pushes the total over.
        /// </summary>
        private static int AddPointCount(int current, int additional)
        {
            int total;
            try { total = checked(current + additional); }
            catch (OverflowException ex) { throw new InvalidDataException("The project point budget overflowed.", ex); }
            if (total > ProjectFormat.MaximumTotalPointsPerProject)
                throw new InvalidDataException("The project exceeds the maximum decoded point budget.");
            return total;
        }

        /// <summary>
        /// "U+3042" parses as hex 3042, which is 12354; the prefix is matched ignoring case. A
        /// non-hex remainder throws FormatException and a value too large for int throws
        /// OverflowException, not InvalidDataException.
        /// </summary>
        private static int ParseCodepoint(string codepointText)
        {
            if (string.IsNullOrWhiteSpace(codepointText) || !codepointText.StartsWith("U+", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Invalid charset codepoint: " + codepointText);
            }

            return int.Parse(codepointText.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// RoundtripKind keeps the trailing Z that FormatUtc writes, so the value is read back as
        /// UTC. A stored value with no offset is Unspecified, and ToUniversalTime treats it as
        /// local time.
        /// </summary>
        private static DateTime ParseUtc(object value)
        {
            return DateTime.Parse(
                Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        /// <summary>
        /// The "O" format gives seven fractional digits and a trailing Z once the value is UTC, so
        /// ParseUtc restores the same instant.
        /// </summary>
        private static string FormatUtc(DateTime value)
        {
            return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tolerates null because CreateConnection itself may be what failed.
        /// </summary>
        private static void DisposeFailedConnection(SQLiteConnection connection)
        {
            if (connection != null)
            {
                connection.Dispose();
            }
        }
    }
}
