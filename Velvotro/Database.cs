/*
 * Keeps the icon catalogue in a SQLite file: platforms, per-icon metadata, tags, file types, and
 * file rows with their bytes. Every public method runs its SQL through Execute, which binds
 * name/value pairs and returns one scalar under one lock. ExecuteId turns that scalar into a long,
 * with 0 meaning no row. Callers look rows up by natural keys, create them on a miss, attach files
 * by document id and fill in their data later.
 */
using System;
using System.Threading;
using CommonElements;
using Microsoft.Data.Sqlite;

namespace Velvotro {
  /// <summary>
  /// The local icon database, a SQLite file. The sync worker, the archive install and the UI
  /// share one instance: every call holds one lock, and a transaction holds it from
  /// StartTransaction to CommitTransaction.
  /// </summary>
  public class Database {
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so opening an existing file keeps its data. Nothing in
    /// the schema makes an icon's title and platform pair unique.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS platforms (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS meta (id INTEGER PRIMARY KEY, title TEXT, category TEXT, tags TEXT);
CREATE TABLE IF NOT EXISTS icons (id INTEGER PRIMARY KEY, created INTEGER, platform_id INTEGER REFERENCES platforms(id),
  meta_id INTEGER REFERENCES meta(id), title TEXT, thumbnail_file_id INTEGER);
CREATE INDEX IF NOT EXISTS icons_title ON icons (title, platform_id);
CREATE TABLE IF NOT EXISTS tags (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS icon_tags (icon_id INTEGER, tag_id INTEGER, PRIMARY KEY (icon_id, tag_id));
CREATE TABLE IF NOT EXISTS types (id INTEGER PRIMARY KEY, ext TEXT NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS files (id INTEGER PRIMARY KEY, icon_id INTEGER, path TEXT, type_id INTEGER, size INTEGER,
  state INTEGER, couchbase_id TEXT UNIQUE, data BLOB);";

    private readonly SqliteConnection _connection;
    private readonly object _lock = new object();

    public Database(string path) {
      _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
      _connection.Open();
      Execute(Schema);
      // A platform's id is its enum value plus one, so Windows10 is 1 and Android4 is 4.
      // CountIcons and UpdateBinaryDataForPaid use the same mapping. INSERT OR IGNORE stops a
      // reopen from adding rows.
      foreach (OSTypes os in Enum.GetValues(typeof(OSTypes))) {
        Execute("INSERT OR IGNORE INTO platforms (id, name) VALUES ($id, $name)", "$id", (long)os + 1, "$name", os.ToString());
      }
    }

    /// <summary>
    /// Runs sql with the given name, value pairs as parameters and returns the first column
    /// of its first row, or null.
    /// </summary>
    private object Execute(string sql, params object[] parameters) {
      lock (_lock) {
        using (SqliteCommand command = _connection.CreateCommand()) {
          command.CommandText = sql;
          // Parameters come as name, value pairs, so the array length must be even. A null value
          // is bound as SQL NULL.
          for (int i = 0; i < parameters.Length; i += 2) {
            command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
          }
          // For multi-statement SQL such as an insert followed by a select, statements that return
          // no rows are skipped, and the scalar comes from the first statement that returns one.
          object result = command.ExecuteScalar();
          return result == DBNull.Value ? null : result;
        }
      }
    }

    private long ExecuteId(string sql, params object[] parameters) {
      // A missing row gives 0, which callers treat as not found, as GetPlatformID("unknown") does.
      return Convert.ToInt64(Execute(sql, parameters) ?? 0L);
    }

    /// <summary>The id of the platform that a feed document names, 0 for an unknown one.</summary>
    public long GetPlatformID(string platform) {
      return ExecuteId("SELECT id FROM platforms WHERE name = $name", "$name", platform);
    }

    public long GetIconByTitleAndPlatformID(string title, long platformId) {
      return ExecuteId("SELECT id FROM icons WHERE title = $title AND platform_id = $platform", "$title", title, "$platform", platformId);
    }

    public long CreateMeta(string title, string category, string tags) {
      // The insert and last_insert_rowid run in one Execute under the lock, so another thread's
      // insert cannot land between them.
      return ExecuteId("INSERT INTO meta (title, category, tags) VALUES ($title, $category, $tags); SELECT last_insert_rowid();",
        "$title", title, "$category", category, "$tags", tags);
    }

    public long InsertIcon(long created, long platformId, long metaId, string title) {
      return ExecuteId("INSERT INTO icons (created, platform_id, meta_id, title) VALUES ($created, $platform, $meta, $title); SELECT last_insert_rowid();",
        "$created", created, "$platform", platformId, "$meta", metaId, "$title", title);
    }

    public void UpdateMetaByIconId(long iconId, string title, string category, string tags) {
      Execute("UPDATE meta SET title = $title, category = $category, tags = $tags WHERE id = (SELECT meta_id FROM icons WHERE id = $icon)",
        "$title", title, "$category", category, "$tags", tags, "$icon", iconId);
    }

    public void StartTransaction() {
      // The lock is re-entrant on one thread, so this thread's Execute calls go through while
      // every other caller waits for CommitTransaction. Both calls must be made on the same
      // thread.
      Monitor.Enter(_lock);
      Execute("BEGIN");
    }

    public void CommitTransaction() {
      try {
        Execute("COMMIT");
      } finally {
        // Without this release every other caller would block forever after a failed COMMIT.
        Monitor.Exit(_lock);
      }
    }

    public void UnlinkTags(long iconId) {
      Execute("DELETE FROM icon_tags WHERE icon_id = $icon", "$icon", iconId);
    }

    public long GetOrCreateTag(string name) {
      // The UNIQUE name turns the insert into a no-op for a known tag, and the select then returns
      // the existing id. Names compare case-sensitively.
      return ExecuteId("INSERT OR IGNORE INTO tags (name) VALUES ($name); SELECT id FROM tags WHERE name = $name", "$name", name);
    }

    public void LinkTagToIcon(long iconId, long tagId) {
      Execute("INSERT OR IGNORE INTO icon_tags (icon_id, tag_id) VALUES ($icon, $tag)", "$icon", iconId, "$tag", tagId);
    }

    public long GetOrCreateType(string ext) {
      return ExecuteId("INSERT OR IGNORE INTO types (ext) VALUES ($ext); SELECT id FROM types WHERE ext = $ext", "$ext", ext);
    }

    /// <summary>
    /// Updates the file stored under couchbaseId, or inserts it; returns its id.
    /// </summary>
    public long UpdateOrCreateFile(long iconId, string path, long typeId, int size, int state, string couchbaseId) {
      // On update the upsert keeps the row's id and its data column. A re-synced document
      // therefore keeps its file id and its old bytes until UpdateBinaryDataByID replaces them.
      return ExecuteId(@"INSERT INTO files (icon_id, path, type_id, size, state, couchbase_id) VALUES ($icon, $path, $type, $size, $state, $couchbase)
  ON CONFLICT (couchbase_id) DO UPDATE SET icon_id = excluded.icon_id, path = excluded.path, type_id = excluded.type_id,
  size = excluded.size, state = excluded.state;
SELECT id FROM files WHERE couchbase_id = $couchbase",
        "$icon", iconId, "$path", path, "$type", typeId, "$size", size, "$state", state, "$couchbase", couchbaseId);
    }

    public void UpdateBinaryDataByID(long fileId, byte[] data) {
      Execute("UPDATE files SET data = $data WHERE id = $id", "$data", data, "$id", fileId);
    }

    public void DeleteFileByCouchbaseID(string id) {
      Execute("DELETE FROM files WHERE couchbase_id = $couchbase", "$couchbase", id);
    }

    /// <summary>
    /// Stores a purchased archive's entry into the files of that platform whose path ends in
    /// the entry's file name.
    /// </summary>
    public void UpdateBinaryDataForPaid(OSTypes os, string fileName, byte[] data) {
      // substr with a negative start takes the tail of the path. For "up.png" it takes the last 7
      // characters, so "/PNG/32/arrows/up.png" matches, while "backup.png" ends in "kup.png" and
      // does not.
      Execute(@"UPDATE files SET data = $data
WHERE (path = $name OR substr(path, -length($name) - 1) = '/' || $name)
  AND icon_id IN (SELECT id FROM icons WHERE platform_id = $platform)",
        "$data", data, "$name", fileName, "$platform", (long)os + 1);
    }

    /// <summary>
    /// Sets each icon's thumbnail to the smallest of its files that has data.
    /// </summary>
    public void CalculateThumbnails() {
      // The file is chosen by smallest size, then by data length, then by lowest id. An icon with
      // no stored data gets NULL. With files of size 48 and 24 that have data and one of size 16
      // without, the 24 is chosen.
      Execute(@"UPDATE icons SET thumbnail_file_id = (SELECT id FROM files
  WHERE files.icon_id = icons.id AND data IS NOT NULL ORDER BY size, length(data), id LIMIT 1)");
    }

    public long CountIcons(OSTypes os) {
      return ExecuteId("SELECT COUNT(*) FROM icons WHERE platform_id = $platform", "$platform", (long)os + 1);
    }
  }
}
