/*
 * Install registers the absolute database path and runs schema.sql only when the file is new. Main
 * then inserts one journal entry per domain given after the database path, and prints the whole
 * journal. Main calls Install before any JornalDB call, so the registry value is already set when
 * JornalDB first runs.
 */
using Microsoft.Win32;
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace DraroviaInfo.DB
{
    public static class Program
    {
        /// <summary>
        /// The installer's part: points the registry value that JornalDB reads at dbFile, and
        /// creates the tables from schema.sql when the file does not exist yet.
        /// </summary>
        public static void Install(string dbFile)
        {
            // Resolving the path first stores an absolute path, so the registry value stays valid
            // whatever the working directory of a later reader is.
            dbFile = Path.GetFullPath(dbFile);
            Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\IXSAVAN\\DraroViaInfo64", "DB", dbFile);
            // The registry value is written even for an existing file, but its tables are left
            // untouched and schema.sql is not run again.
            if (File.Exists(dbFile))
                return;

            // schema.sql is looked up beside the executable, not in the working directory.
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            using (SQLiteConnection connection = new SQLiteConnection(String.Format("Data Source={0};Version=3;", dbFile)))
            {
                connection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand(schema, connection))
                {
                    // The whole script runs as a single command, so every statement in schema.sql
                    // runs in this one call.
                    command_.ExecuteNonQuery();
                }
            }
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: DraroviaInfoExample.exe DBFILE [DOMAIN ...]");
                return;
            }
            Install(args[0]);
            // Each domain gets type 0; with only a database path, Insert receives an empty array.
            JornalDB.Insert(args.Skip(1).Select(domain => new DraroviaJornalDB(domain, 0)).ToArray());
            foreach (DraroviaJornalDB item in JornalDB.Select())
            {
                Console.WriteLine("{0:u} {1} {2}", item.datetime, item.domain, item.type);
            }
        }
    }
}
