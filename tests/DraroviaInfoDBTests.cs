/*
 * Runs JornalDB against a real SQLite file. The static constructor points Mono's registry at a new
 * temp folder and then calls Program.Install, which writes the registry value there and creates
 * the tables. xUnit builds a new instance for every test, so the instance constructor empties all
 * three tables before each test. The path-less test sets JornalDB's private static path to null
 * through reflection and restores it in a finally block, so the tests after it still use the file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using DraroviaInfo.DB;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JornalDB as it is, on a database made from schema.sql by the example's installer step, in
    /// a registry of this test run's own. Each test starts with empty tables.
    /// </summary>
    public class DraroviaInfoDBTests
    {
        static readonly string database;
        /// <summary>
        /// A fixed UTC moment; DateTime equality ignores Kind, so the tests pair the value with its
        /// Kind to check that UTC survives the round trip.
        /// </summary>
        static readonly DateTime when = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc);

        static DraroviaInfoDBTests()
        {
            // Before JornalDB is first touched, since it reads its path once.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            // The database gets a temp folder of its own, separate from the registry folder.
            database = Path.Combine(NewFolder(), "test.db");
            // The file does not exist yet, so Install runs schema.sql on it as well as writing the
            // registry value.
            Program.Install(database);
        }

        public DraroviaInfoDBTests()
        {
            using (var connection = new SQLiteConnection("Data Source=" + database))
            using (var command = new SQLiteCommand("delete from table1; delete from table2; delete from table3", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Guid format "N" gives 32 hex digits without dashes, so every call creates a new, empty
        /// folder.
        /// </summary>
        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void JournalReadsBackWhatWasInsertedUntilDeleted()
        {
            JornalDB.Insert(new[] { new DraroviaJornalDB(when, "a.example", 1), new DraroviaJornalDB(when, "b.example", 2) });

            var journal = JornalDB.Select();
            // Entries are expected back in insertion order.
            Assert.Equal(new[] { "a.example", "b.example" }, journal.Select(entry => entry.domain));
            Assert.Equal(new[] { 1, 2 }, journal.Select(entry => entry.type));
            // Comparing (value, Kind) tuples fails if an entry comes back with the right time but
            // Local or Unspecified Kind.
            Assert.All(journal, entry => Assert.Equal((when, DateTimeKind.Utc), (entry.datetime, entry.datetime.Kind)));
            // Clone must copy all three fields, including the date.
            var copy = (DraroviaJornalDB)journal[1].Clone();
            Assert.Equal(("b.example", when, 2), (copy.domain, copy.datetime, copy.type));

            JornalDB.DeleteAll();
            Assert.Empty(JornalDB.Select());
        }

        [Fact]
        public void LoginRecordIsInsertedThenUpdatedAndAResetPasswordNoLongerChecks()
        {
            JornalDB.UpdateData(new DraroviaLoginDB("first", "old", 1, "instance1", "device1", when));
            // The second call must replace the first record: GetLoginData returns only "user", and
            // the first password "old" no longer matches.
            JornalDB.UpdateData(new DraroviaLoginDB("user", "secret", 2, "instance", "device", when));

            DraroviaLoginDB login = JornalDB.GetLoginData();
            Assert.Equal(("user", "secret", when, 2, "instance", "device"),
                (login.login, login.password, login.datetimelogin, login.status, login.instance, login.deviceid));
            Assert.True(login.IsCorrect());
            Assert.True(JornalDB.LoginValid());
            Assert.True(JornalDB.CheckPassword("secret"));
            Assert.False(JornalDB.CheckPassword("old"));

            // After the reset, the stored password matches nothing, and both the validity checks
            // and IsCorrect turn false.
            JornalDB.ResetPassword();
            Assert.False(JornalDB.CheckPassword("secret"));
            Assert.False(JornalDB.LoginValid());
            Assert.False(JornalDB.GetLoginData().IsCorrect());
        }

        [Fact]
        public void StatusFilterIsUpdated()
        {
            // This constructor takes no date.
            JornalDB.UpdateData(new DraroviaLoginDB("user", "secret", 1, "instance", "device"));
            JornalDB.UpdateStatus(5);
            Assert.Equal(5, JornalDB.GetStatusFilter());
        }

        [Fact]
        public void GuidInstanceCreatesTheLoginRowThenUpdatesIt()
        {
            // On empty tables the call creates the login row itself, with an empty login and
            // status 0.
            JornalDB.UpdateGUIDInstance("guid-1");
            Assert.Equal("guid-1", JornalDB.GetGUIDInstance());
            DraroviaLoginDB login = JornalDB.GetLoginData();
            Assert.Equal(("", 0), (login.login, login.status));
            Assert.False(login.IsCorrect());

            JornalDB.UpdateGUIDInstance("guid-2");
            Assert.Equal("guid-2", JornalDB.GetGUIDInstance());
        }

        [Fact]
        public void TokensAreKeptPerSidAndUpdatedBySid()
        {
            JornalDB.AddToken("alice", "S-1-5-21-1", "token-1");
            JornalDB.AddToken("bob", "S-1-5-21-2", "token-2");
            // Same SID as the first call, so token-3 replaces token-1 instead of adding a row; an
            // unknown SID gives "".
            JornalDB.AddToken("alice", "S-1-5-21-1", "token-3");

            Assert.Equal("token-3", JornalDB.GetToken("S-1-5-21-1"));
            Assert.Equal("token-2", JornalDB.GetToken("S-1-5-21-2"));
            Assert.Equal("", JornalDB.GetToken("S-1-5-21-9"));
        }

        [Fact]
        public void WithNoPathEveryCallDoesNothingAndGivesItsEmptyAnswer()
        {
            // What GetPathDB gives when neither registry value is there; JornalDB reads it only once.
            FieldInfo path = typeof(JornalDB).GetField("m_sqlpath", BindingFlags.NonPublic | BindingFlags.Static);
            // With a null path, every call below must return its empty value instead of throwing.
            path.SetValue(null, null);
            try
            {
                JornalDB.Insert(new[] { new DraroviaJornalDB("a.example", 1) });
                JornalDB.UpdateData(new DraroviaLoginDB("user", "secret", 1, "instance", "device"));
                JornalDB.UpdateGUIDInstance("guid");
                JornalDB.AddToken("alice", "S-1-5-21-1", "token");

                Assert.Empty(JornalDB.Select());
                Assert.Null(JornalDB.GetLoginData());
                Assert.False(JornalDB.LoginValid());
                Assert.False(JornalDB.CheckPassword("secret"));
                Assert.Equal(0, JornalDB.GetStatusFilter());
                Assert.Equal("", JornalDB.GetGUIDInstance());
                Assert.Equal("", JornalDB.GetToken("S-1-5-21-1"));
            }
            finally
            {
                // Restored in finally so that a failed assertion cannot leave later tests without
                // a database.
                path.SetValue(null, database);
            }
            // Nothing written while the path was null may reach the file: the journal is still
            // empty and there is no login row.
            Assert.Empty(JornalDB.Select());
            Assert.Null(JornalDB.GetLoginData());
        }
    }
}
