/*
 * Finds files with identical content under a folder by hashing them and keeping only rows whose
 * hash occurs more than once. GetDuplicates runs a scan: it checks whether the drive is NTFS,
 * starts a progress timer, calls GetData and then filters the hash-sorted table GetData returns.
 * GetData lists files through the recursive GetAllFiles and looks each path up in a SQLite files
 * table for a stored hash. Otherwise it hashes the file with CalculateChecksums and
 * GetHashFromFile, stores the hash, and on NTFS also keeps it in a Hash.SHA256 alternate data
 * stream. It then writes one history row per checked file under ScanGUID. The timer thread reads
 * TotalCount and CurrentCount while the scan updates them. A caller ends a scan by setting
 * StopRequested, which IsStopping polls before each file and folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SQLite;
using System.Security.Cryptography;
using Trinet.Core.IO.Ntfs;
using log4net;
using System.Timers;

namespace DuplicateFinder
{
    public class Duplicates
    {
        /// <summary>
        /// Fires FireProgressEvent every 2000 ms while a scan runs. System.Timers.Timer raises
        /// Elapsed on a thread-pool thread, so progress handlers run off the scanning thread.
        /// GetDuplicates starts and stops the timer, and every scan reuses it.
        /// </summary>
        private readonly System.Timers.Timer timer = new System.Timers.Timer(2000) { AutoReset = true };
        private readonly log4net.ILog log;
        /// <summary>
        /// GetData opens one connection from this string per scan and expects files and history
        /// tables to exist there.
        /// </summary>
        private readonly string ConnString;
        public event DuplicateScanHandler ProgressEvent;
        /// <summary>
        /// Raised at most once per scan, synchronously on the scanning thread, by the first
        /// IsStopping call that sees StopRequested.
        /// </summary>
        public event StopEventHandler StopEvent;
        /// <summary>
        /// Grows by one for each file GetAllFiles lists, then GetData sets it to the final list
        /// length. CurrentCount counts the files GetData has reached, including excluded
        /// extensions, so progress reads as CurrentCount of TotalCount.
        /// </summary>
        public int TotalCount { get; set; }
        public int CurrentCount { get; set; }
        /// <summary>
        /// GetDuplicates does not clear this flag, so it must be false again before the next scan,
        /// or that scan stops at its first check.
        /// </summary>
        public bool StopRequested { get; set; }
        /// <summary>
        /// True only when the start drive reports NTFS; GetData then reads and writes the hash
        /// alternate data streams.
        /// </summary>
        public bool IsNTFS { get; private set; }
        public bool Stopping { get; private set; }
        public bool Scanning { get; private set; }
        /// <summary>
        /// Written into every history row of a scan, so all rows from one scan share this id; the
        /// caller sets it before calling GetDuplicates.
        /// </summary>
        public Guid ScanGUID { get; set; }

        public Duplicates(log4net.ILog logger, string cs)
        {
            log = logger;
            ConnString = cs;
            StopRequested = false;
            Stopping = false;
            Scanning = false;
            // Subscribed once here, so the same handler serves every scan that reuses this timer.
            timer.Elapsed += FireProgressEvent;
        }

        /// <summary>
        /// Scan a folder for duplicate files
        /// </summary>
        /// <param name="startFrom"></param>
        /// <param name="rescan"></param>
        /// <returns></returns>
        public DataTable GetDuplicates(string startFrom, bool rescan = false)
        {
            // Reset on every call so a scan of a non-NTFS drive never inherits the flag from an
            // earlier NTFS scan, and each scan starts its own stop and counters.
            this.IsNTFS = false;
            this.Stopping = false;
            this.TotalCount = 0;
            this.CurrentCount = 0;
            this.Scanning = true;

            try
            {
                // Any exception while reading the drive goes to the empty catch and leaves IsNTFS
                // false, so the scan then uses no alternate data streams.
                DriveInfo di = new DriveInfo(startFrom);
                if (di.DriveFormat == "NTFS")
                {
                    log.Debug("NTFS filesystem detected");
                    this.IsNTFS = true;
                }
                else
                {
                    log.Debug(string.Format("Filesystem type is {0}", di.DriveFormat));
                }            
            }
            catch
            {
                // do nothing;
            }

            // Progress events cover both the file listing and the hashing stage from here on.
            timer.Start();

            DataTable dt;
            try
            {
                dt = GetData(startFrom, rescan);
            }
            catch
            {
                // A start folder that cannot be read ends the scan here, so the timer stops too.
                timer.Stop();
                this.Scanning = false;
                throw;
            }

            DataTable dtSorted;

            // Sort
            try
            {
                // Keeps only rows whose hash occurs at least twice. For hashes A, A, B the groups
                // are A with two rows and B with one, so only the two A rows are kept. GroupBy
                // keeps the order of first appearance, so the hash order from GetData survives.
                // When nothing is duplicated the sequence is empty, CopyToDataTable throws, and
                // the catch returns an empty table with no columns.
                dtSorted = dt.AsEnumerable()
                            .GroupBy(dr => dr.Field<string>("Hash"))
                            .Where(g => g.Count() > 1)
                            .SelectMany(g => g)
                            .CopyToDataTable();
            }
            catch
            {
                log.Error("Error trying to sort the duplicates list in memory");
                dtSorted = new DataTable();
            }

            // Reached whether or not sorting succeeded; Scanning false then tells the caller the
            // scan has finished.
            timer.Stop();
            this.Scanning = false;

            return dtSorted;        
        }

        /// <summary>
        /// Recursively lookup a list of all files in a folder and its subfolders
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private List<string> GetAllFiles(string folder)
        {
            List<string> listOfFiles = new List<string>();

            // An exception from listing the folder passed in goes to the caller. For the start
            // folder that is GetDuplicates; for each subfolder it is the catch below.
            foreach (string file in Directory.GetFiles(folder))
            {
                // After a stop request the listing adds no more files.
                if (IsStopping("GetAllFiles"))
                {
                    return listOfFiles;
                }

                // Counting while listing lets progress events show a growing total before hashing
                // starts.
                TotalCount++;
                listOfFiles.Add(file);
            }

            // A folder's own files come before those of its subfolders, and subfolders are walked
            // depth first.
            foreach (string subfolder in Directory.GetDirectories(folder))
            {
                if (IsStopping("GetAllFiles"))
                {
                    break;
                }

                // A subfolder that throws adds none of its files, though files it already counted
                // stay in TotalCount until GetData resets it. Every failure is logged as
                // permission denied, whatever its cause.
                try
                {
                    listOfFiles.AddRange(GetAllFiles(subfolder));
                }
                catch
                {
                    log.Error(string.Format("Permission denied : {0}", subfolder));
                }
            }

            return listOfFiles;
        }

        /// <summary>
        /// Get data about files in a specified folder
        /// </summary>
        /// <param name="driveToSearch"></param>
        /// <param name="rescan"></param>
        /// <returns></returns>
        private DataTable GetData(string driveToSearch, bool rescan)
        {
            // Candidates for exclusions
            List<string> exMask = new List<string>()
            {
                ".exe", ".dll", ".lib" , ".bin", ".ini", ".db"
            };

            // set up the results table
            DataTable dt = new DataTable();
            // Delete starts false for every row. Name is the file name, Path the full path and
            // Hash the hex hash. Cached is true when the hash came from the database or an
            // alternate data stream rather than a fresh computation.
            dt.Columns.Add("Delete", typeof(bool));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Path", typeof(string));
            dt.Columns.Add("Hash", typeof(string));
            dt.Columns.Add("Cached", typeof(bool));

            List<string> files = new List<string>();
            files.AddRange(GetAllFiles(driveToSearch));
            // Matches the running count from GetAllFiles unless a subfolder failed after its files
            // were counted.
            TotalCount = files.Count;
            CurrentCount = 0;

            // Links ScanGUID to the file_id of each checked file.
            string insertHistory = "INSERT INTO history(date, scan_id, file_id) VALUES(@date, @scanid, @fileid)";

            using (SQLiteConnection connection = new SQLiteConnection(ConnString))
            {
                // One connection serves every query of the scan and is closed when the using block
                // ends, including after a stop.
                connection.Open();

                foreach (string file in files)
                {
                    if (IsStopping("GetData"))
                    {
                        break;
                    }

                    // Counts every file reached, excluded or not, so after a full run CurrentCount
                    // equals TotalCount.
                    CurrentCount++;

                    // The extension keeps its dot, matching the dotted mask entries. A name
                    // without an extension gives an empty string, which matches no entry, so the
                    // file is hashed.
                    string ext = Path.GetExtension(file);
                    string hash = string.Empty;
                    bool gotCachedHash = false;
                    Guid fileGUID = Guid.Empty;

                    // The comparison ignores case, so ".EXE" or ".Dll" are skipped too.
                    if (!exMask.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    {
                        log.Debug(string.Format("Checking : {0}", file));

                        // query the database for a hit on the full file path
                        // if it is there we will have a hash
                        try
                        {
                            // Only the first row is read if several rows share the path. GetValues
                            // receives a string array where it expects object[], so a NULL file_id
                            // (DBNull) cannot be stored in it. That, or a file_id that is not a
                            // GUID string, throws and sends control to the catch below.
                            using (SQLiteCommand command = new SQLiteCommand("SELECT files.hash, files.file_id FROM files WHERE files.path = @path", connection))
                            {
                                command.Parameters.AddWithValue("@path", file);
                                using (SQLiteDataReader reader = command.ExecuteReader())
                                {
                                    if (reader.HasRows)
                                    {
                                        string[] values = new string[2];
                                        reader.Read();
                                        reader.GetValues(values);
                                        hash = values[0];
                                        fileGUID = new Guid(values[1]);
                                        gotCachedHash = true;
                                        log.Debug("This file is in the database");
                                    }
                                    else
                                    {
                                        gotCachedHash = false;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // A record with a file path exists in the database but the file_id is NULL
                            // Try to get the hash instead
                            using (SQLiteCommand command = new SQLiteCommand("SELECT files.hash FROM files WHERE files.path = @path", connection))
                            {
                                // This fallback reads only the hash, so fileGUID stays empty and
                                // the block below gives the row a new file_id.
                                command.Parameters.AddWithValue("@path", file);
                                using (SQLiteDataReader reader = command.ExecuteReader())
                                {
                                    if (reader.HasRows)
                                    {
                                        string[] values = new string[1];
                                        reader.Read();
                                        reader.GetValues(values);
                                        hash = values[0];
                                        gotCachedHash = true;
                                        log.Debug("This file is in the database, but the file_id is NULL");
                                    }
                                    else
                                    {
                                        gotCachedHash = false;
                                    }
                                }
                            }
                        }

                        // If the file_id is NULL we should create and store a GUID
                        if (fileGUID == Guid.Empty)
                        {
                            // For a path with no files row the UPDATE matches nothing. The GUID
                            // made here is then replaced if hashing succeeds and a row is inserted
                            // below.
                            fileGUID = Guid.NewGuid();

                            using (SQLiteCommand command = new SQLiteCommand("UPDATE files SET file_id = @fileid WHERE path = @file", connection))
                            {
                                command.Parameters.AddWithValue("@fileid", fileGUID);
                                command.Parameters.AddWithValue("@file", file);
                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    log.Debug("Updated an existing recoerd in the database with a file_id value");
                                }
                            }
                        }

                        if (!gotCachedHash)
                        {
                            // Not found in the database so have to calculate it afresh
                            bool ok = false;

                            // When the lookup found no row, hash is still empty and the file is
                            // read and hashed here.
                            if (string.IsNullOrWhiteSpace(hash))
                            {
                                ok = CalculateChecksums(file, out hash);
                            }

                            if (ok)
                            {
                                // Add this record to the files table
                                try
                                {
                                    // File times are stored in UTC as year-first text with
                                    // milliseconds, while history rows below use local time.
                                    FileInfo fi = new FileInfo(file);
                                    DateTime created = fi.CreationTimeUtc;
                                    DateTime modified = fi.LastWriteTimeUtc;

                                    string sqlCreatedDate = created.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    string sqlModifiedDate = modified.ToString("yyyy-MM-dd HH:mm:ss.fff");

                                    // assing a file guid for the next stage
                                    fileGUID = Guid.NewGuid();

                                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO files(path, name, hash, created, modified, file_id) VALUES( @path, @file, @hash, @created, @modified, @fileid)", connection))
                                    {
                                        command.Parameters.AddWithValue("@path", file);
                                        command.Parameters.AddWithValue("@file", Path.GetFileName(file));
                                        command.Parameters.AddWithValue("@hash", hash);
                                        command.Parameters.AddWithValue("@created", sqlCreatedDate);
                                        command.Parameters.AddWithValue("@modified", sqlModifiedDate);
                                        command.Parameters.AddWithValue("@fileid", fileGUID);

                                        if (command.ExecuteNonQuery() >= 1)
                                        {
                                            log.Debug("Updated DB with a file record");
                                        }
                                        else
                                        {
                                            log.Debug("ERROR Failed to update DB with a file record");
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // A failed insert is only logged; the file still gets its
                                    // history row and result row below.
                                    log.Error(ex.Message);
                                }
                            }
                        }

                        try
                        {
                            // Runs only when the database had no hash. If the stream exists, its
                            // text replaces the hash just computed. Otherwise a computed hash is
                            // written to a new stream so it can be read back on a later scan.
                            if (!gotCachedHash && IsNTFS)
                            { 
                                // Use the Hash.SHA256 alternative data stream for the NTFS filesystem in the same way
                                FileInfo fi = new FileInfo(file);

                                // The stream's text is read whole, with no trimming. The files row
                                // inserted above keeps the computed hash, so the result row and
                                // the database can hold different values.
                                if (FileSystem.AlternateDataStreamExists(fi, "Hash.SHA256"))
                                {
                                    using (TextReader tr = FileSystem.GetAlternateDataStream(fi, "Hash.SHA256", FileMode.Open).OpenText())
                                    {
                                        hash = tr.ReadToEnd();
                                    }

                                    gotCachedHash = true;
                                    log.Debug("This file has ADS data present");
                                }
                                else if (!string.IsNullOrEmpty(hash))
                                {
                                    try
                                    {
                                        // FileMode.Create replaces any stream of that name. The
                                        // hex hash is written as ASCII, one byte per character.
                                        using (FileStream fs = FileSystem.GetAlternateDataStream(fi, "Hash.SHA256", FileMode.Create).OpenWrite())
                                        {
                                            byte[] hashInfo = System.Text.Encoding.ASCII.GetBytes(hash);
                                            fs.Write(hashInfo, 0, hashInfo.Length);
                                        }
                                        log.Debug("Saved the hash as ADS data for next time");
                                    }
                                    catch
                                    {
                                        log.Error(string.Format("Unable to save the hash as ADS data for {0}", file));
                                    }

                                    // Cached stays false because this hash was computed during
                                    // this scan, not read back.
                                    gotCachedHash = false;
                                }
                            }

                            // Add this record to the history table
                            string sqlTimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                            // Written for every checked file, including files whose hash failed;
                            // fileGUID is whatever was last assigned above.
                            using (SQLiteCommand command = new SQLiteCommand(insertHistory, connection))
                            {
                                command.Parameters.AddWithValue("@date", sqlTimeStamp);
                                command.Parameters.AddWithValue("@scanid", ScanGUID.ToString());
                                command.Parameters.AddWithValue("@fileid", fileGUID.ToString());

                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    log.Debug("Updated the database with a history record");
                                }
                                else
                                {
                                    log.Debug("ERROR Failed to update the database with a history record");
                                }
                            }

                            // A file that could not be hashed is left out, so unreadable files
                            // never match each other on an empty hash.
                            if (!string.IsNullOrEmpty(hash))
                            {
                                // GetFullPath turns paths found under a relative start folder into
                                // absolute ones.
                                dt.Rows.Add(new object[] { false, Path.GetFileName(file), Path.GetFullPath(file), hash, gotCachedHash });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in the stream, history or row steps skips only this file,
                            // and the loop goes on.
                            log.Error(ex.Message);
                        }
                    }
                    else
                    {
                        log.Debug(string.Format("Ignoring {0}", file));
                    }
                }
            }

            // Sorting by Hash puts equal hashes next to each other. ToTable copies the view into a
            // new table in that order, because the rows of dt itself stay in scan order.
            dt.DefaultView.Sort = "Hash";
            dt = dt.DefaultView.ToTable();
            return dt;
        }

        /// <summary>
        /// Calculate the checksum for an input file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="checksumSha256"></param>
        /// <returns></returns>
        private bool CalculateChecksums(string fileName, out string checksumSha256)
        {
            bool ok = false;

            // Catches files removed since the listing. On that path the out value is set to empty,
            // so callers always get a value.
            if (File.Exists(fileName))
            {
                string msg;
                // Algorithms.SHA256 supplies the HashAlgorithm instance that GetHashFromFile runs
                // over the file.
                checksumSha256 = GetHashFromFile(fileName, Algorithms.SHA256, out msg);
                log.Debug(string.Format("{0} : {1}", fileName, checksumSha256));
                // Both checks are needed because GetHashFromFile signals failure with an empty
                // hash plus a message, not an exception.
                ok = !string.IsNullOrWhiteSpace(checksumSha256);
                ok = ok && string.IsNullOrWhiteSpace(msg);

                if (!string.IsNullOrWhiteSpace(msg))
                {
                    log.Error(msg);
                }
            }
            else
            {
                log.Error(string.Format("Unable to open the file : {0}", fileName));
                checksumSha256 = string.Empty;
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Generate a file hash using the input algorithm
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="algorithm"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string GetHashFromFile(string fileName, HashAlgorithm algorithm, out string message)
        {
            // Returns the digest as uppercase hex with no separators. BitConverter renders bytes
            // 1F and A0 as "1F-A0", which becomes "1FA0", so a 32-byte digest yields 64
            // characters.
            string hash = string.Empty;

            try
            {
                // Reading Length throws for a missing file, which comes back through message.
                FileInfo fi = new FileInfo(fileName);
                long size = fi.Length;

                // Files over 2,000,000,000 bytes are streamed through a 61,440-byte buffer (1024 *
                // 60) instead of being read whole. Smaller files are loaded into memory in one
                // call.
                if (size > 2000000000L)
                {
                    using (var stream = new BufferedStream(File.OpenRead(fileName), 1024 * 60))
                    {
                        hash = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", string.Empty);
                    }
                }
                else
                {
                    hash = BitConverter.ToString(algorithm.ComputeHash(File.ReadAllBytes(fileName))).Replace("-", string.Empty);
                }

                // On failure hash stays empty, which CalculateChecksums treats as not ok.
                message = string.Empty;
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            return hash;
        }

        /// <summary>
        /// Tells whether a stop was requested, and on the first call of a scan that sees it fires
        /// StopEvent.
        /// </summary>
        private bool IsStopping(string stage)
        {
            if (StopRequested)
            {
                // The stage name appears only in this warning.
                log.Warn(string.Format("Stop Requested in {0}", stage));
                // Stopping makes StopEvent fire only once per scan, in whichever stage sees the
                // request first.
                if (!Stopping)
                {
                    this.Stopping = true;
                    // The args carry the counts at the moment of stopping, so a handler sees how
                    // far the scan got.
                    DuplicateScanProgressArgs arg = new DuplicateScanProgressArgs(CurrentCount, TotalCount);
                    StopEvent?.Invoke(this, arg);
                }

                return true;
            }

            return false;
        }

        private void FireProgressEvent(object sender, ElapsedEventArgs e)
        {
            // Each tick reports the counters as they stand at that moment; with no subscriber
            // nothing happens.
            DuplicateScanProgressArgs arg = new DuplicateScanProgressArgs(CurrentCount, TotalCount);
            ProgressEvent?.Invoke(this, arg);
        }
    }
}
