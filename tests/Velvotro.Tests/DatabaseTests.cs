/*
 * Exercises Database against a fresh temporary SQLite file for each test. The tests cover a full
 * sync of one document, matching of purchased archive entries, thumbnail choice with icon counts
 * after reopening, and the lock a transaction holds. Sync drives the lookup, create-or-update, tag
 * and file calls in order. Query reads results through a separate connection.
 */
using System;
using System.IO;
using System.Threading;
using CommonElements;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Velvotro.Tests {
  public class DatabaseTests : IDisposable {
    /// <summary>
    /// Each test gets a new instance, so the GUID in the name keeps tests from sharing a file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "velvotro-" + Guid.NewGuid() + ".db");

    public void Dispose() {
      // Pooled connections keep the file open, and clearing them lets File.Delete remove it.
      SqliteConnection.ClearAllPools();
      File.Delete(_path);
    }

    private object Query(string sql) {
      using (var connection = new SqliteConnection("Data Source=" + _path)) {
        connection.Open();
        using (var command = connection.CreateCommand()) {
          command.CommandText = sql;
          return command.ExecuteScalar();
        }
      }
    }

    // The calls of MainWindow.mUpdateWorker_DoWork for one feed document; returns the file id.
    private static long Sync(Database db, string platform, string title, string[] tags, int size, string id, byte[] data) {
      long platformId = db.GetPlatformID(platform);
      long iconId = db.GetIconByTitleAndPlatformID(title, platformId);
      // Every tag is followed by ", ", so {arrow, north} becomes "arrow, north, ", as the first
      // test asserts.
      string tagText = string.Join(", ", tags) + ", ";
      if (iconId == 0) {
        long metaId = db.CreateMeta(title, "arrows", tagText);
        iconId = db.InsertIcon(1400000000, platformId, metaId, title);
      } else {
        db.UpdateMetaByIconId(iconId, title, "arrows", tagText);
      }
      try {
        // Only the tag relinking runs inside the transaction, so the unlink and the new links
        // happen together under the lock.
        db.StartTransaction();
        db.UnlinkTags(iconId);
        foreach (string tag in tags) {
          db.LinkTagToIcon(iconId, db.GetOrCreateTag(tag));
        }
      } finally {
        db.CommitTransaction();
      }
      long fileId = db.UpdateOrCreateFile(iconId, "/PNG/" + size + "/arrows/" + title + ".png", db.GetOrCreateType("png"), size, 1, id);
      db.UpdateBinaryDataByID(fileId, data);
      return fileId;
    }

    [Fact]
    public void SyncStoresUpdatesAndDeletesADocument() {
      var db = new Database(_path);
      long first = Sync(db, "windows10", "up", new[] { "arrow", "up" }, 32, "doc1", new byte[] { 1 });
      // Re-syncing "doc1" with new tags and bytes must reuse the icon, meta and file rows rather
      // than add new ones.
      long again = Sync(db, "windows10", "up", new[] { "arrow", "north" }, 32, "doc1", new byte[] { 2, 2 });

      Assert.Equal(first, again);
      Assert.Equal(1L, Query("SELECT COUNT(*) FROM icons"));
      Assert.Equal(1L, Query("SELECT COUNT(*) FROM files"));
      Assert.Equal(new byte[] { 2, 2 }, Query("SELECT data FROM files"));
      Assert.Equal("arrow, north, ", Query("SELECT tags FROM meta"));
      Assert.Equal("arrow,north", Query("SELECT group_concat(name) FROM (SELECT t.name FROM icon_tags it JOIN tags t ON t.id = it.tag_id ORDER BY t.name)"));
      Assert.Equal(1L, Query("SELECT state FROM files"));

      db.DeleteFileByCouchbaseID("doc1");
      Assert.Equal(0L, Query("SELECT COUNT(*) FROM files"));
    }

    [Fact]
    public void PurchasedEntryGoesToItsPlatformAndNameOnly() {
      var db = new Database(_path);
      // "backup.png" shares the "up.png" tail, and the iOS file has the same name on another
      // platform, so only "a" may receive the bytes.
      Sync(db, "android4", "up", new string[0], 32, "a", null);
      Sync(db, "android4", "backup", new string[0], 32, "b", null);
      Sync(db, "ios7", "up", new string[0], 32, "c", null);

      db.UpdateBinaryDataForPaid(OSTypes.Android4, "up.png", new byte[] { 7 });

      Assert.Equal("a", Query("SELECT group_concat(couchbase_id) FROM files WHERE data IS NOT NULL"));
    }

    [Fact]
    public void CountsThumbnailsAndReopening() {
      var db = new Database(_path);
      // "Android4" and "android4" both resolve to platform 4 through NOCASE, so all three files
      // land on one icon.
      Sync(db, "Android4", "up", new string[0], 48, "a48", new byte[] { 48 });
      Sync(db, "android4", "up", new string[0], 16, "a16", null);
      Sync(db, "android4", "up", new string[0], 24, "a24", new byte[] { 24 });
      Sync(db, "windows81", "down", new string[0], 32, "w", new byte[] { 1 });
      Assert.Equal(0L, db.GetPlatformID("unknown"));

      db.CalculateThumbnails();
      Assert.Equal(Query("SELECT id FROM files WHERE couchbase_id = 'a24'"), Query("SELECT thumbnail_file_id FROM icons WHERE title = 'up'"));

      // A second Database on the same file must neither duplicate platform rows nor lose icons.
      var reopened = new Database(_path);
      Assert.Equal(1L, reopened.CountIcons(OSTypes.Android4));
      Assert.Equal(1L, reopened.CountIcons(OSTypes.Windows81));
      Assert.Equal(0L, reopened.CountIcons(OSTypes.IOS7));
    }

    [Fact]
    public void TransactionHoldsOffOtherThreads() {
      var db = new Database(_path);
      db.StartTransaction();
      var other = new Thread(() => db.GetOrCreateTag("other"));
      other.Start();
      // The other thread blocks on the lock, so it is still running after 300 ms. After the commit
      // it must finish within 5 s.
      Assert.False(other.Join(300));
      db.CommitTransaction();
      Assert.True(other.Join(5000));
    }
  }
}
