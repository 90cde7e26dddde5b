/*
 * Exercises Duplicates end to end against a real temporary folder and SQLite database. Each test
 * writes files, runs GetDuplicates and checks the returned table. It also checks the files and
 * history tables through the Query helper. Together the tests fix which files count as duplicates
 * and which extensions are skipped. They also cover how stored hashes are reused and how many
 * history rows a scan records, and how StopRequested and the two events behave.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DuplicateFinder;
using log4net;
using Xunit;

namespace DuplicateFinder.Tests
{
    public class ScanTests
    {
        private readonly string folder;
        private readonly string connString;

        /// <summary>
        /// A new folder to scan, with a subfolder, and a database made from schema.sql beside it, as the example makes them.
        /// </summary>
        public ScanTests()
        {
            // xUnit creates a new instance for every test, so each test gets its own folder and
            // database and no rows carry over between tests.
            string root = Directory.CreateTempSubdirectory("duplicates").FullName;
            folder = Path.Combine(root, "files");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            connString = string.Format("Data Source={0};BinaryGUID=False", Path.Combine(root, "scan.db"));
            Query(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        }

        private Duplicates NewScanner()
        {
            return new Duplicates(LogManager.GetLogger(typeof(ScanTests)), connString) { ScanGUID = Guid.NewGuid() };
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private List<string> Query(string sql, params object[] values)
        {
            List<string> result = new List<string>();
            using (SQLiteConnection connection = new SQLiteConnection(connString))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString());
                        }
                    }
                }
            }
            return result;
        }

        private static List<string> Paths(DataTable table)
        {
            // Sorting makes the assertions independent of the order in which the scan returns
            // rows.
            return table.Rows.Cast<DataRow>().Select(r => (string)r["Path"]).OrderBy(p => p).ToList();
        }

        [Fact]
        public void ScanReportsOnlyFilesWhoseHashRepeats()
        {
            string a = Write("a.txt", "same");
            string b = Write(Path.Combine("sub", "b.txt"), "same");
            // c.txt has a hash but no partner. d.exe and e.EXE match a.txt's content yet are
            // expected to be absent, so .exe files are skipped whatever the case of the extension.
            Write("c.txt", "unique");
            Write("d.exe", "same");
            Write("e.EXE", "same");
            // Two files held open by another handle cannot be read, so neither has a hash.
            using FileStream x = File.Open(Write("x.txt", "one"), FileMode.Open, FileAccess.Read, FileShare.None);
            using FileStream y = File.Open(Write("y.txt", "two"), FileMode.Open, FileAccess.Read, FileShare.None);

            DataTable result = NewScanner().GetDuplicates(folder);

            Assert.Equal(new[] { a, b }, Paths(result));
            // Every row starts with Delete false, and the columns must come in exactly this order.
            Assert.All(result.Rows.Cast<DataRow>(), r => Assert.Equal(false, r["Delete"]));
            Assert.Equal(new[] { "Delete", "Name", "Path", "Hash", "Cached" }, result.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        [Fact]
        public void CachedHashIsReusedAndNullFileIdIsFilled()
        {
            string a = Write("a.txt", "same");
            string b = Write(Path.Combine("sub", "b.txt"), "same");
            Write("c.txt", "same");
            foreach (string path in new[] { a, b })
            {
                // Both rows are seeded with the fake hash CACHED and no file_id. A fresh hash
                // would be the real SHA-256, so seeing CACHED proves the stored hash was reused.
                // c.txt has no row, so it is hashed and not reported despite its identical
                // content, because its hash differs from CACHED.
                Query("INSERT INTO files(path, name, hash) VALUES(@p0, @p1, 'CACHED')", path, Path.GetFileName(path));
            }

            DataTable first = NewScanner().GetDuplicates(folder);

            Assert.Equal(new[] { a, b }, Paths(first));
            Assert.All(first.Rows.Cast<DataRow>(), r => Assert.Equal("CACHED", r["Hash"]));
            Assert.All(first.Rows.Cast<DataRow>(), r => Assert.True((bool)r["Cached"]));
            // Three distinct file_ids: the two seeded rows had theirs filled in and c.txt received
            // one as well.
            Assert.Equal(3, Query("SELECT file_id FROM files WHERE file_id IS NOT NULL").Distinct().Count());

            DataTable second = NewScanner().GetDuplicates(folder);

            Assert.Equal(new[] { a, b }, Paths(second));
            Assert.All(second.Rows.Cast<DataRow>(), r => Assert.True((bool)r["Cached"]));
        }

        [Fact]
        public void EachHandledFileHasOneHistoryRowForTheScan()
        {
            string a = Write("a.txt", "same");
            string c = Write(Path.Combine("sub", "c.txt"), "unique");
            Write("d.dll", "skipped");
            Duplicates duplicates = NewScanner();
            duplicates.GetDuplicates(folder);
            // A new ScanGUID before the second scan limits the query to that scan. It is expected
            // to give exactly one row each for a.txt and the unique c.txt, and none for d.dll.
            duplicates.ScanGUID = Guid.NewGuid();
            duplicates.GetDuplicates(folder);

            List<string> scanned = Query("SELECT files.path FROM history JOIN files ON history.file_id = files.file_id WHERE history.scan_id = @p0 ORDER BY files.path", duplicates.ScanGUID.ToString());

            Assert.Equal(new[] { a, c }, scanned);
        }

        [Fact]
        public void HashFromFileIsUpperCaseSha256()
        {
            byte[] bytes = Encoding.UTF8.GetBytes("duplicate");
            string path = Path.Combine(folder, "h.bin");
            File.WriteAllBytes(path, bytes);

            string hash = Duplicates.GetHashFromFile(path, Algorithms.SHA256, out string message);

            // The expected hash is the upper-case hex digest of the file's bytes, with an empty
            // message on success.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), hash);
            Assert.Equal(string.Empty, message);

            // A missing file yields an empty hash and a non-empty message rather than an
            // exception.
            Assert.Equal(string.Empty, Duplicates.GetHashFromFile(Path.Combine(folder, "missing.txt"), Algorithms.SHA256, out message));
            Assert.NotEmpty(message);
        }

        [Fact]
        public void StopEndsEachScanAndProgressIsReported()
        {
            Write("a.txt", "same");
            Write(Path.Combine("sub", "b.txt"), "same");
            Duplicates duplicates = NewScanner();
            duplicates.GetDuplicates(folder);
            List<DuplicateScanProgressArgs> stops = new List<DuplicateScanProgressArgs>();
            int progress = 0;
            duplicates.ProgressEvent += (sender, e) => Interlocked.Increment(ref progress);
            duplicates.StopEvent += (sender, e) =>
            {
                stops.Add(e);
                // The first stop waits past one tick of the 2 s progress timer.
                if (stops.Count == 1)
                {
                    Thread.Sleep(2500);
                }
            };
            // The flag is set before the scan starts. The scan must return no rows and raise
            // StopEvent once with zero counts. The 2.5 s wait in the handler leaves time for at
            // least one progress event.
            duplicates.StopRequested = true;

            DataTable stopped = duplicates.GetDuplicates(folder);

            Assert.Empty(stopped.Rows);
            DuplicateScanProgressArgs stop = Assert.Single(stops);
            Assert.Equal("Total Files: 0, Scanned Files 0", stop.ToString());
            Assert.True(progress > 0);

            // The flag is still set, and this scan raises StopEvent again, so a stop is reported
            // once per scan, not once per Duplicates instance.
            duplicates.GetDuplicates(folder);

            Assert.Equal(2, stops.Count);
        }
    }
}
