/*
 * Wraps one open SQLite connection to a project database and reads and writes its glyphs, ink
 * strokes, erase events, per-glyph edit history, project settings and reference-font profiles.
 * Every read goes through WithConnection and every write through ExecuteTransaction, and both take
 * the same gate object, so calls from different threads run one at a time on the single
 * connection. Writes validate their arguments first and do all their SQL inside one transaction.
 * Only after a successful commit do they copy new ids, indexes, sequence numbers and timestamps
 * onto the passed objects and onto the in-memory ProjectInfo. Each Async method runs its
 * synchronous twin on the thread pool, and Dispose closes the connection and then releases the
 * project lock the session was built with.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Core.Serialization;

namespace MAKIMOJI.Persistence.Sqlite {
    /// <summary>
    /// One session owns one connection and one project lock for its whole life. Because of the
    /// shared gate, every public method may be called from any thread, but each call waits for the
    /// one before it to finish.
    /// </summary>
    public sealed class ProjectSession : IDisposable {
        /// <summary>
        /// The only connection used for all queries; commands created from it are never run outside
        /// the gate.
        /// </summary>
        private readonly SQLiteConnection _connection;
        /// <summary>
        /// Held for the session's lifetime and released in Dispose after the connection is closed,
        /// even when closing throws.
        /// </summary>
        private readonly ProjectLock _projectLock;
        /// <summary>
        /// Single lock object for both reads and transactions. Monitor locks are reentrant, so a
        /// method already inside the gate may call another gated method on the same thread, as
        /// LoadGlyphEditorSnapshot does.
        /// </summary>
        private readonly object _connectionGate = new object();
        /// <summary>
        /// Set only inside the gate by Dispose. EnsureNotDisposed reads it to turn later calls into
        /// ObjectDisposedException.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The session takes ownership of the passed connection and lock and disposes both in
        /// Dispose, so callers must not dispose them separately.
        /// </summary>
        internal ProjectSession(string projectPath, SQLiteConnection connection, ProjectLock projectLock, ProjectInfo projectInfo) {
            ProjectPath = projectPath;
            _connection = connection;
            _projectLock = projectLock;
            ProjectInfo = projectInfo;
        }

        public string ProjectPath { get; }
        /// <summary>
        /// In-memory mirror of the project row. Write methods update it only after their
        /// transaction commits, so a failed write leaves it unchanged; it is never reloaded from
        /// the database here.
        /// </summary>
        public ProjectInfo ProjectInfo { get; private set; }

        /// <summary>
        /// Reads every glyph row ordered by codepoint and maps it to a GlyphEntry. On an empty
        /// glyph table the result is an empty list.
        /// </summary>
        public IReadOnlyList<GlyphEntry> LoadGlyphs() {
            return WithConnection(delegate() {
            List<GlyphEntry> result = new List<GlyphEntry>();
            using (SQLiteCommand command = _connection.CreateCommand()) {
                command.CommandText = @"
                    SELECT codepoint, status, manual_translate_x, manual_translate_y,
                           manual_scale, correction_override, created_utc, updated_utc
                    FROM glyph
                    ORDER BY codepoint;";
                using (SQLiteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        // Status is read as an integer and cast, so a stored value outside the
                        // enum still produces a GlyphStatus value without error. NULL
                        // correction_override becomes null, and NULL timestamps become null
                        // through ReadNullableUtc.
                        result.Add(new GlyphEntry {
                            Codepoint = Convert.ToInt32(reader["codepoint"], CultureInfo.InvariantCulture),
                            Status = (GlyphStatus)Convert.ToInt32(reader["status"], CultureInfo.InvariantCulture),
                            ManualTranslateX = Convert.ToDouble(reader["manual_translate_x"], CultureInfo.InvariantCulture),
                            ManualTranslateY = Convert.ToDouble(reader["manual_translate_y"], CultureInfo.InvariantCulture),
                            ManualScale = Convert.ToDouble(reader["manual_scale"], CultureInfo.InvariantCulture),
                            CorrectionOverride = reader["correction_override"] == DBNull.Value
                                ? (int?)null
                                : Convert.ToInt32(reader["correction_override"], CultureInfo.InvariantCulture),
                            CreatedUtc = ReadNullableUtc(reader["created_utc"]),
                            UpdatedUtc = ReadNullableUtc(reader["updated_utc"])
                        });
                    }
                }
            }
            return result;
            });
        }

        /// <summary>
        /// The token is checked twice: Task.Run returns a canceled task if it is already canceled
        /// before scheduling, and the inner check catches cancellation while the task waits. Once
        /// LoadGlyphs starts it runs to the end regardless of the token. The other Async wrappers
        /// below follow the same pattern.
        /// </summary>
        public Task<IReadOnlyList<GlyphEntry>> LoadGlyphsAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return LoadGlyphs();
            }, cancellationToken);
        }

        /// <summary>
        /// Gathers everything an editor view needs for one glyph under a single hold of the gate,
        /// so no write can slip in between the four reads. The nested LoadGlyphs, LoadEraseEvents
        /// and LoadStrokes calls re-enter the same lock on this thread.
        /// </summary>
        public GlyphEditorSnapshot LoadGlyphEditorSnapshot(int codepoint) {
            return WithConnection(delegate() {
                GlyphEditorSnapshot snapshot = new GlyphEditorSnapshot();
                snapshot.Glyphs = LoadGlyphs();
                // Glyph is null when the codepoint is not in the project; the other lists are
                // still filled, with strokes and erase events empty for such a codepoint.
                snapshot.Glyph = System.Linq.Enumerable.FirstOrDefault(
                    snapshot.Glyphs,
                    delegate(GlyphEntry item) { return item.Codepoint == codepoint; });
                // Only active erase events are loaded here, matching LoadStrokes' default of
                // active strokes only.
                snapshot.EraseEvents = LoadEraseEvents(codepoint, true);
                snapshot.Strokes = LoadStrokes(codepoint);
                return snapshot;
            });
        }

        public Task<GlyphEditorSnapshot> LoadGlyphEditorSnapshotAsync(int codepoint,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return LoadGlyphEditorSnapshot(codepoint);
            }, cancellationToken);
        }

        /// <summary>
        /// Counts all glyph rows, whatever their status.
        /// </summary>
        public int CountGlyphs() {
            return WithConnection(delegate() {
            using (SQLiteCommand command = _connection.CreateCommand()) {
                command.CommandText = "SELECT COUNT(*) FROM glyph;";
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            });
        }

        public Task<int> CountGlyphsAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return CountGlyphs();
            }, cancellationToken);
        }
        /// <summary>
        /// Adds one stroke to a glyph and returns the new stroke_id. On success it also writes the
        /// assigned id, per-glyph stroke index and edit sequence number back onto the passed
        /// stroke. The glyph's status is raised, the glyph and project timestamps are set, and a
        /// stroke_add edit event is recorded, all in one transaction.
        /// </summary>
        public long AppendStroke(InkStroke stroke) {
            if (stroke == null) throw new ArgumentNullException("stroke");
            // The width bounds come from ProjectFormat.MinimumBrushWidth and MaximumBrushWidth;
            // the message text is fixed and does not read those constants.
            if (stroke.BaseWidth < ProjectFormat.MinimumBrushWidth || stroke.BaseWidth > ProjectFormat.MaximumBrushWidth) throw new ArgumentOutOfRangeException("BaseWidth", "Brush width must be within 8..60.");
            // Only the two listed device kinds can be stored, because LoadStrokes maps stored
            // values back to just these two.
            if (stroke.DeviceKind != InkDeviceKind.Mouse && stroke.DeviceKind != InkDeviceKind.Stylus) throw new ArgumentOutOfRangeException("DeviceKind", "The stroke device kind is not supported.");
            // Pressure metadata is allowed only on stylus strokes. LoadStrokes also drops
            // has_pressure for any non-stylus row when reading.
            if (stroke.DeviceKind == InkDeviceKind.Mouse && stroke.HasPressure) throw new ArgumentException("Mouse strokes cannot contain pressure metadata.", "stroke");
            // Encoding happens before the transaction so that a point list the codec rejects fails
            // without opening a transaction or taking the gate.
            byte[] pointsBlob = InkPointBlobCodec.Encode(stroke.OriginalPoints);
            DateTime updatedUtc = DateTime.UtcNow;
            // These locals are filled inside the transaction delegate and copied onto the stroke
            // only after commit, so a rolled-back insert leaves the stroke's Id, StrokeIndex and
            // EditSequence untouched.
            long strokeId = 0L;
            int strokeIndex = 0;
            long strokeEditSequence = 0L;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                using (SQLiteCommand exists = connection.CreateCommand()) {
                    exists.Transaction = transaction;
                    exists.CommandText = "SELECT COUNT(*) FROM glyph WHERE codepoint = @codepoint;";
                    exists.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                    // The count must be exactly 1. An unknown codepoint gives 0 and aborts before
                    // anything is written.
                    if (Convert.ToInt32(exists.ExecuteScalar(), CultureInfo.InvariantCulture) != 1) {
                        throw new InvalidDataException("The stroke targets a codepoint outside the project charset.");
                    }
                }
                using (SQLiteCommand count = connection.CreateCommand()) {
                    count.Transaction = transaction;
                    count.CommandText = "SELECT COUNT(*) FROM stroke WHERE glyph_codepoint = @codepoint;";
                    count.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                    // The limit counts inactive strokes too, so strokes hidden by SetStrokeActive
                    // or ClearGlyph still use up the glyph's allowance.
                    if (Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture) >= ProjectFormat.MaximumStrokesPerGlyph) {
                        throw new InvalidOperationException("The glyph reached the maximum stroke count.");
                    }
                }
                using (SQLiteCommand order = connection.CreateCommand()) {
                    order.Transaction = transaction;
                    // The next index is one past the highest used, not the row count, so it never
                    // repeats an index. Example: existing indexes 0, 1 and 3 give 4; with no
                    // strokes MAX is NULL, NULL + 1 is NULL, and COALESCE yields 0.
                    order.CommandText = "SELECT COALESCE(MAX(stroke_index) + 1, 0) FROM stroke WHERE glyph_codepoint = @codepoint;";
                    order.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                    strokeIndex = Convert.ToInt32(order.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                using (SQLiteCommand insert = connection.CreateCommand()) {
                    insert.Transaction = transaction;
                    insert.CommandText = @"
                        INSERT INTO stroke (
                            glyph_codepoint, stroke_index, device_kind, base_width, has_pressure,
                            points_blob, is_active, created_utc)
                        VALUES (@codepoint, @strokeIndex, @deviceKind, @baseWidth, @hasPressure,
                            @pointsBlob, 1, @createdUtc);";
                    insert.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                    insert.Parameters.AddWithValue("@strokeIndex", strokeIndex);
                    insert.Parameters.AddWithValue("@deviceKind", (int)stroke.DeviceKind);
                    insert.Parameters.AddWithValue("@baseWidth", stroke.BaseWidth);
                    insert.Parameters.AddWithValue("@hasPressure", stroke.HasPressure ? 1 : 0);
                    // The blob parameter is typed as binary explicitly so the encoded bytes are
                    // stored as a BLOB, which LoadStrokes casts straight back to byte[].
                    insert.Parameters.Add("@pointsBlob", DbType.Binary).Value = pointsBlob;
                    // The same UtcNow value is used for every timestamp this call writes. The
                    // round-trip "O" format keeps the UTC marker, which ReadNullableUtc relies on
                    // when parsing.
                    insert.Parameters.AddWithValue("@createdUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    insert.ExecuteNonQuery();
                }
                // last_insert_rowid reports the last insert on this connection. Because the gate
                // keeps other work off the connection during the transaction, that is the stroke
                // row just inserted.
                using (SQLiteCommand rowid = connection.CreateCommand()) {
                    rowid.Transaction = transaction;
                    rowid.CommandText = "SELECT last_insert_rowid();";
                    strokeId = Convert.ToInt64(rowid.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                using (SQLiteCommand status = connection.CreateCommand()) {
                    status.Transaction = transaction;
                    // Status 2 is kept as it is; any other status, including 0, becomes 1.
                    // Example: a glyph at status 0 moves to 1 on its first stroke, while a glyph
                    // at 2 stays at 2.
                    status.CommandText = @"
                        UPDATE glyph
                        SET status = CASE WHEN status = 2 THEN 2 ELSE 1 END,
                            updated_utc = @updatedUtc
                        WHERE codepoint = @codepoint;";
                    status.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    status.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                    status.ExecuteNonQuery();
                }
                // Throws if the project row is missing, which rolls back the stroke insert as
                // well.
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
                using (SQLiteCommand editCommand = connection.CreateCommand()) {
                    editCommand.Transaction = transaction;
                    // Edit sequence numbers are per glyph and follow the same MAX + 1 or 0 rule as
                    // stroke indexes, so every kind of edit event for a glyph shares one running
                    // sequence.
                    editCommand.CommandText = "SELECT COALESCE(MAX(sequence_no) + 1, 0) FROM edit_event WHERE glyph_codepoint = @codepoint;";
                    editCommand.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                    int nextEditSequence = Convert.ToInt32(editCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
                    strokeEditSequence = nextEditSequence;
                    using (SQLiteCommand editEvent = connection.CreateCommand()) {
                        editEvent.Transaction = transaction;
                        editEvent.CommandText = @"
                            INSERT INTO edit_event (
                                glyph_codepoint, sequence_no, event_type, reference_id, payload_json, created_utc)
                            VALUES (@codepoint, @sequenceNo, 'stroke_add', @referenceId, @payloadJson, @createdUtc);";
                        editEvent.Parameters.AddWithValue("@codepoint", stroke.Codepoint);
                        editEvent.Parameters.AddWithValue("@sequenceNo", nextEditSequence);
                        editEvent.Parameters.AddWithValue("@referenceId", strokeId);
                        // The payload is assembled by hand: the device kind as its integer value
                        // and hasPressure as a JSON true or false.
                        editEvent.Parameters.AddWithValue("@payloadJson", "{\"deviceKind\":"
                            + ((int)stroke.DeviceKind).ToString()
                            + ",\"hasPressure\":" + (stroke.HasPressure ? "true" : "false") + "}");
                        editEvent.Parameters.AddWithValue("@createdUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                        editEvent.ExecuteNonQuery();
                    }
                }
            });
            // Reached only after Commit, since ExecuteTransaction rethrows any failure before
            // returning.
            stroke.Id = strokeId;
            stroke.StrokeIndex = strokeIndex;
            stroke.EditSequence = strokeEditSequence;
            ProjectInfo.UpdatedUtc = updatedUtc;
            return strokeId;
        }

        public Task<long> AppendStrokeAsync(InkStroke stroke, CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return AppendStroke(stroke);
            }, cancellationToken);
        }

        /// <summary>
        /// Records one eraser pass over a glyph and returns the new erase_id. On success the id,
        /// per-glyph event index and edit sequence are written back onto the passed event. It uses
        /// the shared helpers for the existence check, timestamps and the edit event, and leaves
        /// the glyph status unchanged.
        /// </summary>
        public long AppendEraseEvent(EraseEvent eraseEvent) {
            if (eraseEvent == null) throw new ArgumentNullException("eraseEvent");
            // The explicit NaN check is needed because any comparison with NaN is false, so NaN
            // would pass the <= 0 test. Together the checks accept only positive, finite radii.
            if (eraseEvent.EraserRadius <= 0f || float.IsNaN(eraseEvent.EraserRadius) || float.IsInfinity(eraseEvent.EraserRadius))
                throw new ArgumentOutOfRangeException("EraserRadius");
            // The path is encoded before the transaction, so a codec failure happens without
            // taking the gate.
            byte[] pathBlob = InkPointBlobCodec.Encode(eraseEvent.Path);
            DateTime updatedUtc = DateTime.UtcNow;
            long eraseId = 0L;
            int eventIndex = 0;
            long eraseEditSequence = 0L;
            ExecuteTransaction((connection, transaction) => {
                // Unlike AppendStroke, a missing glyph is reported as "The glyph does not exist."
                EnsureGlyphExists(connection, transaction, eraseEvent.Codepoint);
                using (SQLiteCommand count = connection.CreateCommand()) {
                    count.Transaction = transaction;
                    count.CommandText = "SELECT COUNT(*) FROM erase_event WHERE glyph_codepoint = @codepoint;";
                    count.Parameters.AddWithValue("@codepoint", eraseEvent.Codepoint);
                    // Inactive erase events count toward the per-glyph maximum too, and the check
                    // rejects at equality, so at most that many rows can exist per glyph.
                    if (Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture) >= ProjectFormat.MaximumEraseEventsPerGlyph)
                        throw new InvalidOperationException("The glyph reached the maximum erase-event count.");
                }
                using (SQLiteCommand order = connection.CreateCommand()) {
                    order.Transaction = transaction;
                    // Same MAX + 1 or 0 rule as stroke indexes: events 0 and 1 give 2, and an
                    // empty table gives 0.
                    order.CommandText = "SELECT COALESCE(MAX(event_index) + 1, 0) FROM erase_event WHERE glyph_codepoint = @codepoint;";
                    order.Parameters.AddWithValue("@codepoint", eraseEvent.Codepoint);
                    eventIndex = Convert.ToInt32(order.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                using (SQLiteCommand insert = connection.CreateCommand()) {
                    insert.Transaction = transaction;
                    insert.CommandText = @"
                        INSERT INTO erase_event (
                            glyph_codepoint, event_index, eraser_radius, path_blob, is_active, created_utc)
                        VALUES (@codepoint, @eventIndex, @eraserRadius, @pathBlob, 1, @createdUtc);";
                    insert.Parameters.AddWithValue("@codepoint", eraseEvent.Codepoint);
                    insert.Parameters.AddWithValue("@eventIndex", eventIndex);
                    insert.Parameters.AddWithValue("@eraserRadius", eraseEvent.EraserRadius);
                    insert.Parameters.Add("@pathBlob", DbType.Binary).Value = pathBlob;
                    insert.Parameters.AddWithValue("@createdUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    insert.ExecuteNonQuery();
                }
                using (SQLiteCommand rowid = connection.CreateCommand()) {
                    rowid.Transaction = transaction;
                    rowid.CommandText = "SELECT last_insert_rowid();";
                    eraseId = Convert.ToInt64(rowid.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Only the timestamp of the glyph changes; an erase never alters its status.
                UpdateGlyphTimestamp(connection, transaction, eraseEvent.Codepoint, updatedUtc);
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
                // The radius is formatted with the invariant culture so the JSON always uses a dot
                // as decimal separator, whatever the thread's locale. The returned sequence number
                // is kept for EditSequence.
                eraseEditSequence = InsertEditEvent(connection, transaction, eraseEvent.Codepoint,
                    "erase", eraseId, "{\"eraserRadius\":" + eraseEvent.EraserRadius.ToString(CultureInfo.InvariantCulture) + "}", updatedUtc);
            });
            eraseEvent.Id = eraseId;
            eraseEvent.EventIndex = eventIndex;
            eraseEvent.EditSequence = eraseEditSequence;
            ProjectInfo.UpdatedUtc = updatedUtc;
            return eraseId;
        }

        public Task<long> AppendEraseEventAsync(EraseEvent eraseEvent,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return AppendEraseEvent(eraseEvent);
            }, cancellationToken);
        }

        /// <summary>
        /// Returns a glyph's erase events in event_index order, by default only the active ones.
        /// Each event carries the sequence number of its first matching "erase" edit event.
        /// </summary>
        public IReadOnlyList<EraseEvent> LoadEraseEvents(int codepoint, bool activeOnly = true) {
            return WithConnection(delegate() {
                List<EraseEvent> result = new List<EraseEvent>();
                using (SQLiteCommand count = _connection.CreateCommand()) {
                    count.CommandText = "SELECT COUNT(*) FROM erase_event WHERE glyph_codepoint = @codepoint;";
                    count.Parameters.AddWithValue("@codepoint", codepoint);
                    // This guard is strictly greater-than while AppendEraseEvent stops at
                    // equality, so a database filled only through this class never trips it. It
                    // counts all rows, active or not, whatever activeOnly says.
                    if (Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture) > ProjectFormat.MaximumEraseEventsPerGlyph)
                        throw new InvalidDataException("The project contains too many erase events for one glyph.");
                }
                using (SQLiteCommand command = _connection.CreateCommand()) {
                    // The correlated subquery finds the earliest edit_event (lowest event_id) of
                    // type erase that references this row. When none exists it yields NULL, which
                    // becomes a null EditSequence.
                    command.CommandText = @"
                    SELECT erase_id, event_index, eraser_radius, path_blob, is_active,
                           (SELECT sequence_no FROM edit_event
                            WHERE glyph_codepoint = erase_event.glyph_codepoint
                              AND event_type = 'erase' AND reference_id = erase_event.erase_id
                            ORDER BY event_id LIMIT 1) AS edit_sequence
                    FROM erase_event
                    WHERE glyph_codepoint = @codepoint AND (@activeOnly = 0 OR is_active = 1)
                    ORDER BY event_index;";
                    command.Parameters.AddWithValue("@codepoint", codepoint);
                    // With activeOnly false the WHERE clause's first term is true for every row,
                    // so inactive events are returned as well.
                    command.Parameters.AddWithValue("@activeOnly", activeOnly ? 1 : 0);
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            // Codepoint is taken from the argument rather than read from the row,
                            // since the query already filters on it.
                            result.Add(new EraseEvent {
                                Id = Convert.ToInt64(reader["erase_id"], CultureInfo.InvariantCulture),
                                Codepoint = codepoint,
                                EventIndex = Convert.ToInt32(reader["event_index"], CultureInfo.InvariantCulture),
                                EraserRadius = Convert.ToSingle(reader["eraser_radius"], CultureInfo.InvariantCulture),
                                IsActive = Convert.ToInt32(reader["is_active"], CultureInfo.InvariantCulture) != 0,
                                EditSequence = reader["edit_sequence"] == DBNull.Value ? (long?)null :
                                    Convert.ToInt64(reader["edit_sequence"], CultureInfo.InvariantCulture),
                                Path = InkPointBlobCodec.Decode((byte[])reader["path_blob"])
                            });
                        }
                    }
                }
                return result;
            });
        }

        public Task<IReadOnlyList<EraseEvent>> LoadEraseEventsAsync(int codepoint, bool activeOnly = true,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return LoadEraseEvents(codepoint, activeOnly);
            }, cancellationToken);
        }

        /// <summary>
        /// Hides or restores one erase event by id and touches the glyph and project timestamps. No
        /// edit event is recorded and the glyph status is unchanged.
        /// </summary>
        public void SetEraseEventActive(long eraseId, bool isActive) {
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                int codepoint;
                // The codepoint is looked up first because the UPDATE alone cannot report which
                // glyph's timestamp to refresh. An unknown id fails here before anything is
                // written.
                using (SQLiteCommand lookup = connection.CreateCommand()) {
                    lookup.Transaction = transaction;
                    lookup.CommandText = "SELECT glyph_codepoint FROM erase_event WHERE erase_id = @eraseId;";
                    lookup.Parameters.AddWithValue("@eraseId", eraseId);
                    object result = lookup.ExecuteScalar();
                    if (result == null || result == DBNull.Value) throw new InvalidDataException("The erase event does not exist.");
                    codepoint = Convert.ToInt32(result, CultureInfo.InvariantCulture);
                }
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE erase_event SET is_active = @isActive WHERE erase_id = @eraseId;";
                    command.Parameters.AddWithValue("@isActive", isActive ? 1 : 0);
                    command.Parameters.AddWithValue("@eraseId", eraseId);
                    // Guards the update itself as well: a row count other than 1 rolls back the
                    // whole transaction.
                    if (command.ExecuteNonQuery() != 1) {
                        throw new InvalidDataException("The erase event does not exist.");
                    }
                }
                UpdateGlyphTimestamp(connection, transaction, codepoint, updatedUtc);
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        public Task SetEraseEventActiveAsync(long eraseId, bool isActive,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                SetEraseEventActive(eraseId, isActive);
            }, cancellationToken);
        }

        /// <summary>
        /// Hides or restores one stroke by id, recomputes the glyph status from the strokes still
        /// active, and touches the project timestamp. No edit event is recorded.
        /// </summary>
        public void SetStrokeActive(long strokeId, bool isActive) {
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                int codepoint;
                using (SQLiteCommand lookup = connection.CreateCommand()) {
                    lookup.Transaction = transaction;
                    lookup.CommandText = "SELECT glyph_codepoint FROM stroke WHERE stroke_id = @strokeId;";
                    lookup.Parameters.AddWithValue("@strokeId", strokeId);
                    object result = lookup.ExecuteScalar();
                    if (result == null || result == DBNull.Value) throw new InvalidDataException("The stroke does not exist.");
                    codepoint = Convert.ToInt32(result, CultureInfo.InvariantCulture);
                }
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE stroke SET is_active = @isActive WHERE stroke_id = @strokeId;";
                    command.Parameters.AddWithValue("@isActive", isActive ? 1 : 0);
                    command.Parameters.AddWithValue("@strokeId", strokeId);
                    if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("The stroke does not exist.");
                }
                using (SQLiteCommand status = connection.CreateCommand()) {
                    status.Transaction = transaction;
                    // The COUNT runs after the is_active update above, so it sees the new state.
                    // Example: deactivating a glyph's only active stroke makes the count 0 and the
                    // status 0, even if it was 2. Reactivating it gives a count of 1, so the
                    // status becomes 1, unless it is still 2.
                    status.CommandText = @"
                        UPDATE glyph
                        SET status = CASE
                            WHEN (SELECT COUNT(*) FROM stroke WHERE glyph_codepoint = @codepoint AND is_active = 1) = 0 THEN 0
                            WHEN status = 2 THEN 2
                            ELSE 1
                        END,
                        updated_utc = @updatedUtc
                        WHERE codepoint = @codepoint;";
                    status.Parameters.AddWithValue("@codepoint", codepoint);
                    status.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    // A stroke whose glyph row is gone makes this update match nothing and aborts
                    // the transaction.
                    if (status.ExecuteNonQuery() != 1) throw new InvalidDataException("The stroke glyph does not exist.");
                }
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        public Task SetStrokeActiveAsync(long strokeId, bool isActive,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                SetStrokeActive(strokeId, isActive);
            }, cancellationToken);
        }

        /// <summary>
        /// Hides all strokes and erase events of a glyph, sets its status to 0, and logs a
        /// clear_all edit event. The returned snapshot holds what RestoreClearedGlyph needs to undo
        /// this: the previous status and the ids that were active beforehand.
        /// </summary>
        public GlyphClearSnapshot ClearGlyph(int codepoint) {
            DateTime updatedUtc = DateTime.UtcNow;
            GlyphClearSnapshot snapshot = null;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                GlyphStatus previousStatus;
                // The status is read first both to check that the glyph exists and to keep it for
                // the snapshot; a missing glyph aborts before any change.
                using (SQLiteCommand status = connection.CreateCommand()) {
                    status.Transaction = transaction;
                    status.CommandText = "SELECT status FROM glyph WHERE codepoint = @codepoint;";
                    status.Parameters.AddWithValue("@codepoint", codepoint);
                    object result = status.ExecuteScalar();
                    if (result == null || result == DBNull.Value) {
                        throw new InvalidDataException("The glyph does not exist.");
                    }
                    previousStatus = (GlyphStatus)Convert.ToInt32(result, CultureInfo.InvariantCulture);
                }
                // Ids are captured before the deactivating updates below; after them every row
                // would read as inactive and the snapshot would be empty.
                List<long> strokeIds = ReadIds(connection, transaction,
                    "SELECT stroke_id FROM stroke WHERE glyph_codepoint = @codepoint AND is_active = 1;",
                    "@codepoint", codepoint);
                List<long> eraseIds = ReadIds(connection, transaction,
                    "SELECT erase_id FROM erase_event WHERE glyph_codepoint = @codepoint AND is_active = 1;",
                    "@codepoint", codepoint);
                snapshot = new GlyphClearSnapshot(codepoint, previousStatus, strokeIds, eraseIds);
                // This deactivates every stroke of the glyph. Rows already inactive stay inactive
                // and are not in the snapshot, so a restore brings back exactly the strokes that
                // were visible.
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE stroke SET is_active = 0 WHERE glyph_codepoint = @codepoint;";
                    command.Parameters.AddWithValue("@codepoint", codepoint);
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE erase_event SET is_active = 0 WHERE glyph_codepoint = @codepoint;";
                    command.Parameters.AddWithValue("@codepoint", codepoint);
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE glyph SET status = 0, updated_utc = @updatedUtc WHERE codepoint = @codepoint;";
                    command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@codepoint", codepoint);
                    command.ExecuteNonQuery();
                }
                // clear_all has no single referenced row, so reference_id is stored as NULL
                // through InsertEditEvent.
                InsertEditEvent(connection, transaction, codepoint, "clear_all",
                    null, "{}", updatedUtc);
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
            // snapshot is assigned inside the committed transaction. If the transaction throws,
            // that exception propagates first, so the fallback only fires if the delegate returned
            // without setting it.
            return snapshot ?? throw new InvalidOperationException("The clear snapshot was not created.");
        }

        public Task<GlyphClearSnapshot> ClearGlyphAsync(int codepoint,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return ClearGlyph(codepoint);
            }, cancellationToken);
        }

        /// <summary>
        /// Undoes a ClearGlyph by reactivating the ids listed in the snapshot and putting back the
        /// saved status, all in one transaction. Strokes or erase events added after the clear keep
        /// their current state. No edit event is written.
        /// </summary>
        public void RestoreClearedGlyph(GlyphClearSnapshot snapshot) {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                // Ids that no longer exist match no row and are skipped silently; the codepoint in
                // the snapshot is not checked against them.
                SetActiveIds(connection, transaction, "stroke", "stroke_id", snapshot.ActiveStrokeIds);
                SetActiveIds(connection, transaction, "erase_event", "erase_id", snapshot.ActiveEraseIds);
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    // The status is written back as saved, without checking that the glyph row
                    // still exists; a missing glyph simply updates nothing.
                    command.CommandText = "UPDATE glyph SET status = @status, updated_utc = @updatedUtc WHERE codepoint = @codepoint;";
                    command.Parameters.AddWithValue("@status", (int)snapshot.PreviousStatus);
                    command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@codepoint", snapshot.Codepoint);
                    command.ExecuteNonQuery();
                }
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        public Task RestoreClearedGlyphAsync(GlyphClearSnapshot snapshot,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                RestoreClearedGlyph(snapshot);
            }, cancellationToken);
        }

        /// <summary>
        /// Defaults to active strokes only. Note that this flag is includeInactive, the opposite
        /// sense of LoadEraseEvents' activeOnly.
        /// </summary>
        public IReadOnlyList<InkStroke> LoadStrokes(int codepoint) {
            return LoadStrokes(codepoint, false);
        }

        /// <summary>
        /// Returns a glyph's strokes in stroke_index order, each with its decoded points and the
        /// sequence number of its first stroke_add edit event. With includeInactive set, hidden
        /// strokes are included and marked IsActive false.
        /// </summary>
        public IReadOnlyList<InkStroke> LoadStrokes(int codepoint, bool includeInactive) {
            return WithConnection(delegate() {
                List<InkStroke> result = new List<InkStroke>();
                using (SQLiteCommand count = _connection.CreateCommand()) {
                    count.CommandText = "SELECT COUNT(*) FROM stroke WHERE glyph_codepoint = @codepoint;";
                    count.Parameters.AddWithValue("@codepoint", codepoint);
                    // Counts all strokes of the glyph regardless of includeInactive, and throws
                    // only when the stored count exceeds what AppendStroke can create.
                    if (Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture) > ProjectFormat.MaximumStrokesPerGlyph)
                        throw new InvalidDataException("The project contains too many strokes for one glyph.");
                }
                using (SQLiteCommand command = _connection.CreateCommand()) {
                    // Same correlated-subquery pattern as LoadEraseEvents, matching stroke_add
                    // events by reference_id; no match gives a null EditSequence.
                    command.CommandText = @"
                    SELECT stroke_id, stroke_index, device_kind, base_width, has_pressure, points_blob, is_active,
                           (SELECT sequence_no FROM edit_event
                            WHERE glyph_codepoint = stroke.glyph_codepoint
                              AND event_type = 'stroke_add' AND reference_id = stroke.stroke_id
                            ORDER BY event_id LIMIT 1) AS edit_sequence
                    FROM stroke
                    WHERE glyph_codepoint = @codepoint AND (@includeInactive = 1 OR is_active = 1)
                    ORDER BY stroke_index;";
                    command.Parameters.AddWithValue("@codepoint", codepoint);
                    command.Parameters.AddWithValue("@includeInactive", includeInactive ? 1 : 0);
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            // A stored device_kind of 1 becomes Stylus and every other value
                            // becomes Mouse. has_pressure is kept only for stylus rows, matching
                            // the rule that AppendStroke enforces on write.
                            int deviceKind = Convert.ToInt32(reader["device_kind"], CultureInfo.InvariantCulture);
                            bool isStylus = deviceKind == 1;
                            result.Add(new InkStroke {
                                Id = Convert.ToInt64(reader["stroke_id"], CultureInfo.InvariantCulture),
                                Codepoint = codepoint,
                                StrokeIndex = Convert.ToInt32(reader["stroke_index"], CultureInfo.InvariantCulture),
                                DeviceKind = isStylus ? InkDeviceKind.Stylus : InkDeviceKind.Mouse,
                                BaseWidth = Convert.ToSingle(reader["base_width"], CultureInfo.InvariantCulture),
                                HasPressure = isStylus && Convert.ToInt32(reader["has_pressure"], CultureInfo.InvariantCulture) != 0,
                                IsActive = Convert.ToInt32(reader["is_active"], CultureInfo.InvariantCulture) != 0,
                                EditSequence = reader["edit_sequence"] == DBNull.Value ? (long?)null :
                                    Convert.ToInt64(reader["edit_sequence"], CultureInfo.InvariantCulture),
                                OriginalPoints = InkPointBlobCodec.Decode((byte[])reader["points_blob"])
                            });
                        }
                    }
                }
                return result;
            });
        }
        public Task<IReadOnlyList<InkStroke>> LoadStrokesAsync(int codepoint, bool includeInactive = false,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return LoadStrokes(codepoint, includeInactive);
            }, cancellationToken);
        }

        /// <summary>
        /// Runs the action inside one transaction on the session's connection while holding the
        /// gate. It commits if the action returns, and rolls back and rethrows if it throws.
        /// Callers must set each command's Transaction to the passed transaction, as every writer
        /// here does.
        /// </summary>
        public void ExecuteTransaction(Action<SQLiteConnection, SQLiteTransaction> action) {
            if (action == null) throw new ArgumentNullException("action");
            // The first check fails fast without waiting on the lock. The second, inside the lock,
            // catches a Dispose that ran while this thread was waiting for the gate.
            EnsureNotDisposed();
            lock (_connectionGate) {
                EnsureNotDisposed();
                using (SQLiteTransaction transaction = _connection.BeginTransaction()) {
                    try {
                        action(_connection, transaction);
                        transaction.Commit();
                    } catch {
                        // A failing rollback is ignored so that the action's own exception, not
                        // the rollback error, reaches the caller.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the title and the project's updated_utc in one statement, so UpdateProjectTimestamp
        /// is not needed. The affected row count is not checked, so a missing project row goes
        /// unnoticed here, yet ProjectInfo is still updated after the commit.
        /// </summary>
        public void UpdateTitle(string title) {
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("A project title is required.", "title");
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE project SET title = @title, updated_utc = @updatedUtc WHERE singleton_id = 1;";
                    command.Parameters.AddWithValue("@title", title);
                    command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    command.ExecuteNonQuery();
                }
            });
            ProjectInfo.Title = title;
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        /// <summary>
        /// Validates the numeric settings up front, writes them to the project row in one
        /// transaction, and mirrors them into ProjectInfo after commit. Preview text is validated
        /// later, inside the transaction.
        /// </summary>
        public void UpdateProjectSettings(string referenceFont, double referenceOpacity, int correctionStrength,
            double defaultBrushWidth, bool pressureEnabled, string lastPreviewText) {
            ValidateProjectSettings(referenceFont, referenceOpacity, correctionStrength, defaultBrushWidth);
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                UpdateProjectSettingsInTransaction(connection, transaction, referenceFont,
                    referenceOpacity, correctionStrength, defaultBrushWidth, pressureEnabled,
                    lastPreviewText, updatedUtc);
            });
            // Only reached after commit, so ProjectInfo and the database stay in step when the
            // write fails.
            ApplyProjectSettings(referenceFont, referenceOpacity, correctionStrength, defaultBrushWidth,
                pressureEnabled, lastPreviewText, updatedUtc);
        }

        public Task UpdateProjectSettingsAsync(string referenceFont, double referenceOpacity,
            int correctionStrength, double defaultBrushWidth, bool pressureEnabled, string lastPreviewText,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                UpdateProjectSettings(referenceFont, referenceOpacity, correctionStrength,
                    defaultBrushWidth, pressureEnabled, lastPreviewText);
            }, cancellationToken);
        }

        /// <summary>
        /// Reads every category-to-font mapping into an ordinal, case-sensitive dictionary. Rows
        /// whose key or font is null or blank are skipped; an empty table yields an empty
        /// dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, string> LoadReferenceFontProfiles() {
            return WithConnection(delegate() {
                Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
                using (SQLiteCommand command = _connection.CreateCommand()) {
                    command.CommandText = "SELECT category_key, font_name FROM reference_font_profile;";
                    using (SQLiteDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            string key = Convert.ToString(reader["category_key"], CultureInfo.InvariantCulture) ?? string.Empty;
                            string font = Convert.ToString(reader["font_name"], CultureInfo.InvariantCulture) ?? string.Empty;
                            // Assignment through the indexer lets a later row with the same key
                            // overwrite an earlier one instead of throwing.
                            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(font)) result[key] = font;
                        }
                    }
                }
                return result;
            });
        }

        public Task<IReadOnlyDictionary<string, string>> LoadReferenceFontProfilesAsync(
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                return LoadReferenceFontProfiles();
            }, cancellationToken);
        }

        /// <summary>
        /// Resolves a font for a category in four steps: the exact key, then a fixed fallback list
        /// for "japanese" or "other", then the "default" key, then ProjectInfo.ReferenceFont.
        /// categoryKey must not be null, because the dictionary lookup rejects a null key. Each
        /// call reloads the profiles from the database.
        /// </summary>
        public string GetReferenceFontForCategory(string categoryKey) {
            IReadOnlyDictionary<string, string> profiles = LoadReferenceFontProfiles();
            string exact;
            if (profiles.TryGetValue(categoryKey, out exact) && !string.IsNullOrWhiteSpace(exact)) return exact;
            // Example: for "japanese" with no "japanese" entry, it tries "hiragana", then
            // "katakana", then "kanji" and returns the first non-blank one. Categories other than
            // these two skip straight to "default".
            string[] fallbacks = string.Equals(categoryKey, "japanese", StringComparison.Ordinal)
                ? new[] { "hiragana", "katakana", "kanji" }
                : string.Equals(categoryKey, "other", StringComparison.Ordinal)
                    ? new[] { "latin", "digits-symbols" }
                    : Array.Empty<string>();
            foreach (string fallback in fallbacks) {
                string value;
                if (profiles.TryGetValue(fallback, out value) && !string.IsNullOrWhiteSpace(value)) return value;
            }
            string defaultFont;
            // The final fallback is the in-memory ProjectInfo value, not a fresh read of the
            // project row.
            return profiles.TryGetValue("default", out defaultFont) && !string.IsNullOrWhiteSpace(defaultFont)
                ? defaultFont
                : ProjectInfo.ReferenceFont;
        }

        /// <summary>
        /// Stores or replaces the font for one category and touches the project timestamp.
        /// ProjectInfo is only timestamped, because profiles are not mirrored in memory.
        /// </summary>
        public void UpdateReferenceFontProfile(string categoryKey, string fontName) {
            if (string.IsNullOrWhiteSpace(categoryKey)) throw new ArgumentException("A reference font category is required.", "categoryKey");
            // Keys longer than 64 UTF-16 code units are rejected before any database work.
            if (categoryKey.Length > 64) throw new ArgumentOutOfRangeException("categoryKey");
            if (string.IsNullOrWhiteSpace(fontName)) throw new ArgumentException("A reference font is required.", "fontName");
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = @"
                        INSERT OR REPLACE INTO reference_font_profile (category_key, font_name, updated_utc)
                        VALUES (@categoryKey, @fontName, @updatedUtc);";
                    command.Parameters.AddWithValue("@categoryKey", categoryKey);
                    command.Parameters.AddWithValue("@fontName", fontName);
                    command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    command.ExecuteNonQuery();
                }
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        public Task UpdateReferenceFontProfileAsync(string categoryKey, string fontName,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                UpdateReferenceFontProfile(categoryKey, fontName);
            }, cancellationToken);
        }

        /// <summary>
        /// Sets a glyph's manual translation, scale and correction override after range checks, and
        /// logs a manual_transform edit event in the same transaction. Only the timestamp of
        /// ProjectInfo changes in memory.
        /// </summary>
        public void UpdateGlyphTransform(int codepoint, double translateX, double translateY,
            double scale, int? correctionOverride) {
            ValidateGlyphTransform(translateX, translateY, scale, correctionOverride);
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                UpdateGlyphTransformInTransaction(connection, transaction, codepoint, translateX,
                    translateY, scale, correctionOverride, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        public Task UpdateGlyphTransformAsync(int codepoint, double translateX, double translateY,
            double scale, int? correctionOverride,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                UpdateGlyphTransform(codepoint, translateX, translateY, scale, correctionOverride);
            }, cancellationToken);
        }

        /// <summary>
        /// Writes the project settings and one glyph's transform in a single transaction, so either
        /// both are saved or neither is. Both are stamped with the same time. Every argument is
        /// validated before the gate is taken, except the preview text, which is checked inside the
        /// transaction.
        /// </summary>
        public void UpdateProjectSettingsAndGlyphTransform(string referenceFont,
            double referenceOpacity, int correctionStrength, double defaultBrushWidth,
            bool pressureEnabled, string lastPreviewText, int codepoint,
            double translateX, double translateY, double scale, int? correctionOverride) {
            ValidateProjectSettings(referenceFont, referenceOpacity, correctionStrength, defaultBrushWidth);
            ValidateGlyphTransform(translateX, translateY, scale, correctionOverride);
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                UpdateProjectSettingsInTransaction(connection, transaction, referenceFont,
                    referenceOpacity, correctionStrength, defaultBrushWidth, pressureEnabled,
                    lastPreviewText, updatedUtc);
                UpdateGlyphTransformInTransaction(connection, transaction, codepoint,
                    translateX, translateY, scale, correctionOverride, updatedUtc);
            });
            ApplyProjectSettings(referenceFont, referenceOpacity, correctionStrength, defaultBrushWidth,
                pressureEnabled, lastPreviewText, updatedUtc);
        }

        public Task UpdateProjectSettingsAndGlyphTransformAsync(string referenceFont,
            double referenceOpacity, int correctionStrength, double defaultBrushWidth,
            bool pressureEnabled, string lastPreviewText, int codepoint,
            double translateX, double translateY, double scale, int? correctionOverride,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                UpdateProjectSettingsAndGlyphTransform(referenceFont, referenceOpacity,
                    correctionStrength, defaultBrushWidth, pressureEnabled, lastPreviewText,
                    codepoint, translateX, translateY, scale, correctionOverride);
            }, cancellationToken);
        }

        /// <summary>
        /// Sets a glyph status directly and logs a status_change edit event. Unlike the automatic
        /// updates in AppendStroke and SetStrokeActive, it does not look at the glyph's strokes.
        /// </summary>
        public void SetGlyphStatus(int codepoint, GlyphStatus status) {
            // Only the three named enum members are accepted, so an integer cast to GlyphStatus
            // that matches none of them is rejected.
            if (status != GlyphStatus.Missing && status != GlyphStatus.Completed && status != GlyphStatus.Review) {
                throw new ArgumentOutOfRangeException("status");
            }
            DateTime updatedUtc = DateTime.UtcNow;
            ExecuteTransaction(delegate(SQLiteConnection connection, SQLiteTransaction transaction) {
                EnsureGlyphExists(connection, transaction, codepoint);
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE glyph SET status = @status, updated_utc = @updatedUtc WHERE codepoint = @codepoint;";
                    command.Parameters.AddWithValue("@status", (int)status);
                    command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@codepoint", codepoint);
                    command.ExecuteNonQuery();
                }
                // The status is logged as its integer value; reference_id is NULL because no
                // stroke or erase row is involved.
                InsertEditEvent(connection, transaction, codepoint, "status_change",
                    null, "{\"status\":" + ((int)status).ToString() + "}", updatedUtc);
                UpdateProjectTimestamp(connection, transaction, updatedUtc);
            });
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        public Task SetGlyphStatusAsync(int codepoint, GlyphStatus status,
            CancellationToken cancellationToken = default(CancellationToken)) {
            return Task.Run(delegate() {
                cancellationToken.ThrowIfCancellationRequested();
                SetGlyphStatus(codepoint, status);
            }, cancellationToken);
        }

        /// <summary>
        /// Safe to call more than once: the flag is set under the gate, so later calls return at
        /// once. Taking the gate also makes Dispose wait for any running read or transaction to
        /// finish.
        /// </summary>
        public void Dispose() {
            lock (_connectionGate) {
                if (_disposed) return;
                _disposed = true;
                try {
                    _connection.Close();
                    _connection.Dispose();
                } finally {
                    // The finally releases the project lock even when closing or disposing the
                    // connection throws.
                    _projectLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Exposes the raw connection to the rest of the assembly after a disposed check. Code that
        /// uses it directly bypasses the gate and so is not serialized with this session's own
        /// calls.
        /// </summary>
        internal SQLiteConnection Connection {
            get {
                EnsureNotDisposed();
                return _connection;
            }
        }

        private void EnsureNotDisposed() {
            if (_disposed) throw new ObjectDisposedException("ProjectSession");
        }

        /// <summary>
        /// Runs a read while holding the gate, after checking for disposal inside the lock. Reads
        /// do not open a transaction; each one sees the database as committed at that moment.
        /// </summary>
        private T WithConnection<T>(Func<T> action) {
            if (action == null) throw new ArgumentNullException("action");
            lock (_connectionGate) {
                EnsureNotDisposed();
                return action();
            }
        }

        /// <summary>
        /// Checks the numeric project settings and that the reference font is not blank. Preview
        /// text is checked separately by ValidatePreviewText.
        /// </summary>
        private static void ValidateProjectSettings(string referenceFont, double referenceOpacity,
            int correctionStrength, double defaultBrushWidth) {
            if (string.IsNullOrWhiteSpace(referenceFont)) throw new ArgumentException("A reference font is required.", "referenceFont");
            // The explicit NaN test is needed because NaN fails both range comparisons and would
            // otherwise pass; opacity must lie in 0 to 0.5 inclusive.
            if (referenceOpacity < 0d || referenceOpacity > 0.5 || double.IsNaN(referenceOpacity) || double.IsInfinity(referenceOpacity))
                throw new ArgumentOutOfRangeException("referenceOpacity");
            if (correctionStrength < 0 || correctionStrength > 100) throw new ArgumentOutOfRangeException("correctionStrength");
            // The default brush width uses the same ProjectFormat bounds that AppendStroke applies
            // to each stroke's width.
            if (defaultBrushWidth < ProjectFormat.MinimumBrushWidth || defaultBrushWidth > ProjectFormat.MaximumBrushWidth || double.IsNaN(defaultBrushWidth) || double.IsInfinity(defaultBrushWidth))
                throw new ArgumentOutOfRangeException("defaultBrushWidth");
        }

        /// <summary>
        /// Delegates the check to ProjectFormat.IsValidPreviewText; the message text does not read
        /// the limit from there.
        /// </summary>
        private static void ValidatePreviewText(string lastPreviewText) {
            if (!ProjectFormat.IsValidPreviewText(lastPreviewText)) {
                throw new ArgumentException("Preview text must be valid Unicode and at most 4096 UTF-16 code units.", "lastPreviewText");
            }
        }

        /// <summary>
        /// Scale must be finite and within 0.25 to 4 inclusive; translations only need to be
        /// finite, with no range limit; a present override must be 0 to 100.
        /// </summary>
        private static void ValidateGlyphTransform(double translateX, double translateY,
            double scale, int? correctionOverride) {
            if (scale < 0.25 || scale > 4d || double.IsNaN(scale) || double.IsInfinity(scale)) throw new ArgumentOutOfRangeException("scale");
            if (double.IsNaN(translateX) || double.IsInfinity(translateX) || double.IsNaN(translateY) || double.IsInfinity(translateY)) throw new ArgumentOutOfRangeException("translateX");
            if (correctionOverride.HasValue && (correctionOverride.Value < 0 || correctionOverride.Value > 100))
                throw new ArgumentOutOfRangeException("correctionOverride");
        }

        /// <summary>
        /// Writes every settings column of the project row and its updated_utc. It must run inside
        /// a transaction opened by ExecuteTransaction, whose rollback undoes it if a later step
        /// fails.
        /// </summary>
        private static void UpdateProjectSettingsInTransaction(SQLiteConnection connection, SQLiteTransaction transaction,
            string referenceFont, double referenceOpacity, int correctionStrength, double defaultBrushWidth,
            bool pressureEnabled, string lastPreviewText, DateTime updatedUtc) {
            // The preview text is validated here, inside the transaction, so an invalid value
            // throws and rolls back everything done so far, including a glyph transform already
            // queued in the combined update. null is treated as empty.
            ValidatePreviewText(lastPreviewText ?? string.Empty);
            using (SQLiteCommand command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = @"
                    UPDATE project
                    SET reference_font = @referenceFont, reference_opacity = @referenceOpacity,
                        correction_strength = @correctionStrength, default_brush_width = @defaultBrushWidth,
                        pressure_enabled = @pressureEnabled, last_preview_text = @lastPreviewText,
                        updated_utc = @updatedUtc
                    WHERE singleton_id = 1;";
                command.Parameters.AddWithValue("@referenceFont", referenceFont);
                command.Parameters.AddWithValue("@referenceOpacity", referenceOpacity);
                command.Parameters.AddWithValue("@correctionStrength", correctionStrength);
                command.Parameters.AddWithValue("@defaultBrushWidth", defaultBrushWidth);
                command.Parameters.AddWithValue("@pressureEnabled", pressureEnabled ? 1 : 0);
                command.Parameters.AddWithValue("@lastPreviewText", lastPreviewText ?? string.Empty);
                command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks the glyph exists, writes its transform, logs a manual_transform edit event and
        /// touches the project timestamp. In the combined update this sets the project updated_utc
        /// a second time to the same value.
        /// </summary>
        private static void UpdateGlyphTransformInTransaction(SQLiteConnection connection,
            SQLiteTransaction transaction, int codepoint,
            double translateX, double translateY, double scale, int? correctionOverride,
            DateTime updatedUtc) {
            EnsureGlyphExists(connection, transaction, codepoint);
            using (SQLiteCommand command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = @"
                    UPDATE glyph SET manual_translate_x = @translateX, manual_translate_y = @translateY,
                        manual_scale = @scale, correction_override = @correctionOverride, updated_utc = @updatedUtc
                    WHERE codepoint = @codepoint;";
                command.Parameters.AddWithValue("@translateX", translateX);
                command.Parameters.AddWithValue("@translateY", translateY);
                command.Parameters.AddWithValue("@scale", scale);
                // A null override is stored as SQL NULL, which LoadGlyphs reads back as null.
                command.Parameters.AddWithValue("@correctionOverride",
                    correctionOverride.HasValue ? (object)correctionOverride.Value : DBNull.Value);
                command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@codepoint", codepoint);
                command.ExecuteNonQuery();
            }
            // Only the scale goes into the payload, formatted with the invariant culture so a dot
            // is always the decimal separator.
            InsertEditEvent(connection, transaction, codepoint, "manual_transform", null,
                "{\"scale\":" + scale.ToString(CultureInfo.InvariantCulture) + "}",
                updatedUtc);
            UpdateProjectTimestamp(connection, transaction, updatedUtc);
        }

        /// <summary>
        /// Copies committed settings into ProjectInfo. A null preview text becomes empty here too,
        /// matching what was written to the database.
        /// </summary>
        private void ApplyProjectSettings(string referenceFont, double referenceOpacity, int correctionStrength,
            double defaultBrushWidth, bool pressureEnabled, string lastPreviewText, DateTime updatedUtc) {
            ProjectInfo.ReferenceFont = referenceFont;
            ProjectInfo.ReferenceOpacity = referenceOpacity;
            ProjectInfo.CorrectionStrength = correctionStrength;
            ProjectInfo.DefaultBrushWidth = defaultBrushWidth;
            ProjectInfo.PressureEnabled = pressureEnabled;
            ProjectInfo.LastPreviewText = lastPreviewText ?? string.Empty;
            ProjectInfo.UpdatedUtc = updatedUtc;
        }

        /// <summary>
        /// Parses a stored timestamp text or returns null for SQL NULL. RoundtripKind keeps the
        /// offset or UTC marker written by the "O" format, and ToUniversalTime then normalises the
        /// value to UTC. Text that is not a date throws FormatException.
        /// </summary>
        private static DateTime? ReadNullableUtc(object value) {
            return value == DBNull.Value
                ? (DateTime?)null
                : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        /// <summary>
        /// Throws unless exactly one glyph row has the codepoint. Inside a transaction that throw
        /// rolls back everything done so far.
        /// </summary>
        private static void EnsureGlyphExists(SQLiteConnection connection, SQLiteTransaction transaction, int codepoint) {
            using (SQLiteCommand command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = "SELECT COUNT(*) FROM glyph WHERE codepoint = @codepoint;";
                command.Parameters.AddWithValue("@codepoint", codepoint);
                if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1) {
                    throw new InvalidDataException("The glyph does not exist.");
                }
            }
        }

        /// <summary>
        /// Touches only updated_utc and leaves the status alone. A missing glyph updates nothing
        /// and does not throw.
        /// </summary>
        private static void UpdateGlyphTimestamp(SQLiteConnection connection, SQLiteTransaction transaction, int codepoint, DateTime updatedUtc) {
            using (SQLiteCommand command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = "UPDATE glyph SET updated_utc = @updatedUtc WHERE codepoint = @codepoint;";
                command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@codepoint", codepoint);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the single project row with singleton_id 1 and throws if it is absent, so every
        /// write that calls this fails as a whole on a database without project metadata.
        /// </summary>
        private static void UpdateProjectTimestamp(SQLiteConnection connection, SQLiteTransaction transaction, DateTime updatedUtc) {
            using (SQLiteCommand command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = "UPDATE project SET updated_utc = @updatedUtc WHERE singleton_id = 1;";
                command.Parameters.AddWithValue("@updatedUtc", updatedUtc.ToString("O", CultureInfo.InvariantCulture));
                if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("The project metadata row does not exist.");
            }
        }

        /// <summary>
        /// Appends one edit event for a glyph and returns its sequence number, computed as MAX + 1
        /// of that glyph's existing numbers or 0 for the first event. Example: sequences 0 to 4
        /// already present give 5. A null referenceId is stored as SQL NULL.
        /// </summary>
        private static int InsertEditEvent(SQLiteConnection connection, SQLiteTransaction transaction,
            int codepoint, string eventType, long? referenceId, string payloadJson, DateTime createdUtc) {
            int sequenceNo;
            using (SQLiteCommand order = connection.CreateCommand()) {
                order.Transaction = transaction;
                order.CommandText = "SELECT COALESCE(MAX(sequence_no) + 1, 0) FROM edit_event WHERE glyph_codepoint = @codepoint;";
                order.Parameters.AddWithValue("@codepoint", codepoint);
                sequenceNo = Convert.ToInt32(order.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            using (SQLiteCommand insert = connection.CreateCommand()) {
                insert.Transaction = transaction;
                insert.CommandText = @"
                    INSERT INTO edit_event (glyph_codepoint, sequence_no, event_type, reference_id, payload_json, created_utc)
                    VALUES (@codepoint, @sequenceNo, @eventType, @referenceId, @payloadJson, @createdUtc);";
                insert.Parameters.AddWithValue("@codepoint", codepoint);
                insert.Parameters.AddWithValue("@sequenceNo", sequenceNo);
                insert.Parameters.AddWithValue("@eventType", eventType);
                insert.Parameters.AddWithValue("@referenceId", referenceId.HasValue ? (object)referenceId.Value : DBNull.Value);
                insert.Parameters.AddWithValue("@payloadJson", payloadJson);
                insert.Parameters.AddWithValue("@createdUtc", createdUtc.ToString("O", CultureInfo.InvariantCulture));
                insert.ExecuteNonQuery();
            }
            return sequenceNo;
        }

        /// <summary>
        /// Runs a one-parameter query within the transaction and collects the first column of each
        /// row as a long, in the order the database returns them; no rows give an empty list.
        /// </summary>
        private static List<long> ReadIds(SQLiteConnection connection, SQLiteTransaction transaction,
            string sql, string parameterName, int parameterValue) {
            List<long> result = new List<long>();
            using (SQLiteCommand command = connection.CreateCommand()) {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue(parameterName, parameterValue);
                using (SQLiteDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        result.Add(Convert.ToInt64(reader[0], CultureInfo.InvariantCulture));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reactivates each listed id with its own UPDATE. Table and column names are placed into
        /// the SQL text directly, since parameters cannot name them, so callers pass fixed
        /// literals. Ids that match no row are ignored, and an empty list issues no statements.
        /// </summary>
        private static void SetActiveIds(SQLiteConnection connection, SQLiteTransaction transaction,
            string tableName, string idColumn, IReadOnlyList<long> ids) {
            foreach (long id in ids) {
                using (SQLiteCommand command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE " + tableName + " SET is_active = 1 WHERE " + idColumn + " = @id;";
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Result of LoadGlyphEditorSnapshot. The list properties start as empty arrays so they are
        /// never null, while Glyph stays null when the requested codepoint is not in the project.
        /// </summary>
        public sealed class GlyphEditorSnapshot {
            public GlyphEntry Glyph { get; internal set; }
            public IReadOnlyList<GlyphEntry> Glyphs { get; internal set; } = Array.Empty<GlyphEntry>();
            public IReadOnlyList<EraseEvent> EraseEvents { get; internal set; } = Array.Empty<EraseEvent>();
            public IReadOnlyList<InkStroke> Strokes { get; internal set; } = Array.Empty<InkStroke>();
        }
    }
}
