/*
 * Runs one duplicate scan from the command line. It sets up console logging, runs schema.sql from
 * the program's directory against the database, then scans the given folder and prints each
 * returned row. The licence status and licence text are printed last. Ctrl+C sets StopRequested
 * instead of killing the process, so the scan can end by itself and return.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using DuplicateFinder;
using log4net;
using log4net.Config;
using QLicense;

namespace Example
{
    /// <summary>
    /// Does the host's part: logging, the database and its schema, then one scan of a folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only the folder is required; the database file defaults to duplicates.db in the
            // working directory.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <folder> [database file]");
                return 1;
            }

            BasicConfigurator.Configure();
            string dbFile = args.Length > 1 ? args[1] : "duplicates.db";
            // BinaryGUID=False makes System.Data.SQLite store Guids as text, which is the form the
            // tests compare against ScanGUID.ToString().
            string cs = string.Format("Data Source={0};BinaryGUID=False", dbFile);

            using (SQLiteConnection connection = new SQLiteConnection(cs))
            {
                connection.Open();
                // The script runs on every start against the same file, so a second run succeeds
                // only if the script tolerates tables that already exist.
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                using (SQLiteCommand command = new SQLiteCommand(schema, connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            Duplicates duplicates = new Duplicates(LogManager.GetLogger(typeof(Program)), cs) { ScanGUID = Guid.NewGuid() };
            duplicates.ProgressEvent += (sender, e) => Console.WriteLine("Progress: {0}", e);
            duplicates.StopEvent += (sender, e) => Console.WriteLine("Stopped: {0}", e);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the key press keeps the process running, which leaves the scan to see
                // StopRequested and return its table.
                e.Cancel = true;
                duplicates.StopRequested = true;
            };

            DataTable table = duplicates.GetDuplicates(args[0]);
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine("{0}  {1}  Cached {2}", row["Hash"], row["Path"], row["Cached"]);
            }

            // The licence is only shown here; it does not gate the scan.
            DuplicateFinderLicense.DuplicateFinderLicense license = new DuplicateFinderLicense.DuplicateFinderLicense();
            LicenseStatus status = license.DoExtraValidation(out string message);
            Console.WriteLine("Licence {0}: {1}", status, message);
            Console.WriteLine(license.ToText());

            return 0;
        }
    }
}
