/*
 * Keeps a journal of domain entries, a login record and per-user tokens in a SQLite file whose
 * path is read from the local-machine registry. JornalDB is a static gateway: each public method
 * first checks that a path was found, then opens its own connection, runs its statements and
 * disposes the connection, so no connection is shared between calls. DraroviaJornalDB and
 * DraroviaLoginDB are the row shapes passed in and out. Dates are written as FILETIME tick counts
 * in string form and read back with DateTime.FromFileTimeUtc. The table2 methods read the first
 * row's id, then update that row, or insert one only when no positive id was read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace DraroviaInfo.DB
{
    /// <summary>
    /// One journal row: a timestamp, a domain string and an integer type; Insert writes these
    /// fields to table1 and Select rebuilds them from it.
    /// </summary>
    public class DraroviaJornalDB : ICloneable
    {
        /// <summary>
        /// Stamps the entry with the current UTC time, so the journal time is when the object was
        /// built, not when Insert runs.
        /// </summary>
        public DraroviaJornalDB(string domain_, int type_)
        {
            datetime = DateTime.UtcNow;
            domain = domain_;
            type = type_;
        }

        /// <summary>
        /// Takes an explicit time; Select uses this overload to restore the stored timestamp.
        /// </summary>
        public DraroviaJornalDB(DateTime date, string domain_, int type_)
        {
            datetime = date;
            domain = domain_;
            type = type_;
        }

        /// <summary>
        /// Used only by Clone, which sets every property itself.
        /// </summary>
        private DraroviaJornalDB() { }

        public DateTime datetime { get; set; }
        public string domain { get; set; }
        public int type { get; set; }

        /// <summary>
        /// Makes a separate object with the same date, domain and type; string.Copy gives the clone
        /// its own string instance, and a null domain stays null.
        /// </summary>
        public object Clone()
        {
            return new DraroviaJornalDB() { datetime = this.datetime, domain = domain == null ? null : string.Copy(domain), type = type };
        }
    }

    /// <summary>
    /// One login record as kept in table2; the constructors only assign fields and do not validate
    /// them.
    /// </summary>
    public class DraroviaLoginDB
    {
        /// <summary>
        /// Sets the login time to the current UTC time; the other overload takes a stored time
        /// instead.
        /// </summary>
        public DraroviaLoginDB(string login_, string password_, int status_, string instance_, string deviceid_)
        {
            login = login_;
            password = password_;
            datetimelogin = DateTime.UtcNow;
            status = status_;
            instance = instance_;
            deviceid = deviceid_;
        }

        public DraroviaLoginDB(string login_, string password_, int status_, string instance_, string deviceid_, DateTime datetimelogin_)
        {
            login = login_;
            password = password_;
            datetimelogin = datetimelogin_;
            status = status_;
            instance = instance_;
            deviceid = deviceid_;
        }

        /// <summary>
        /// True only when login, password, instance and deviceid are all non-empty; status and the
        /// login time are not checked.
        /// </summary>
        public bool IsCorrect()
        {
            return !String.IsNullOrEmpty(login) && !String.IsNullOrEmpty(password) && !String.IsNullOrEmpty(instance) && !String.IsNullOrEmpty(deviceid);
        }

        public string login { get; set; }
        public string password { get; set; }
        public DateTime datetimelogin { get; set; }
        public int status { get; set; }
        public string instance { get; set; }
        public string deviceid { get; set; }
    }

    /// <summary>
    /// Static data access over one SQLite file; callers need no setup, because the path and
    /// connection string are fixed once when the type is initialised.
    /// </summary>
    public class JornalDB
    {
        /// <summary>
        /// Static initialisers run in textual order, so this path is read before the connection
        /// string below is built from it.
        /// </summary>
        static string m_sqlpath = GetPathDB();

        /// <summary>
        /// When no path was found this becomes "Data Source=;Version=3;", but no method opens it,
        /// because each one returns early on an empty path.
        /// </summary>
        static string m_connectionString = String.Format("Data Source={0};Version=3;", m_sqlpath);

        /// <summary>
        /// Tries the first registry key, then falls back to the second when the first gives null or
        /// an empty string; Registry.GetValue returns null when the key is missing and the ""
        /// default when the value name is missing.
        /// </summary>
        static string GetPathDB()
        {
            object path = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\IXSAVAN\\DraroViaInfo64", "DB", "");
            if (String.IsNullOrEmpty((string)path))
            {
                path = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\IXSAVAN\\DraroViaInfo", "DB", "");
            }
            return (string)path;
        }

        /// <summary>
        /// The shared guard every public method calls first; an empty path makes each method return
        /// its empty or neutral result without touching the database.
        /// </summary>
        static bool IsEmptyPathDB()
        {
            return String.IsNullOrEmpty(m_sqlpath);
        }        

        /// <summary>
        /// Writes every entry in one transaction, so the batch is committed together after the last
        /// insert; an empty array commits a transaction with no rows.
        /// </summary>
        public static void Insert(DraroviaJornalDB[] data)
        {
            if (IsEmptyPathDB())
                return;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (var transaction = m_dbConnection.BeginTransaction())
                {
                    foreach (var item in data)
                    {
                        // A new command per item, bound to the transaction so each insert belongs
                        // to the single commit below.
                        SQLiteCommand command_ = new SQLiteCommand("insert into table1 (domain,date,process,type) values" +
                                                                   "(@domain,@date,@process,@type)"
                                                                   , m_dbConnection,
                                                                   transaction);
                        // A null domain is stored as an empty string, so Select's GetString later
                        // reads "" rather than a null.
                        command_.Parameters.AddWithValue("@domain", item.domain ?? "");
                        // Stores the time as FILETIME, which counts 100-nanosecond ticks since the
                        // FILETIME epoch in UTC; one second after the epoch is stored as
                        // "10000000".
                        command_.Parameters.AddWithValue("@date", item.datetime.ToFileTimeUtc().ToString());
                        // The process column is always written empty; Select reads it but ignores
                        // it.
                        command_.Parameters.AddWithValue("@process", "");
                        command_.Parameters.AddWithValue("@type", item.type);
                        command_.ExecuteNonQuery();
                    }
                    // Nothing is committed until every item has been inserted.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns every table1 row as a new DraroviaJornalDB; the list is empty when there is no
        /// path or the table has no rows.
        /// </summary>
        public static List<DraroviaJornalDB> Select()
        {
            List<DraroviaJornalDB> res = new List<DraroviaJornalDB>();
            if (IsEmptyPathDB())
                return res;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                SQLiteCommand command_ = new SQLiteCommand("select domain,date,process,type from table1", m_dbConnection);
                using (SQLiteDataReader reader = command_.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are used by position: 0 domain, 1 date, 3 type; column 2,
                        // process, is skipped. The date is read as a 64-bit tick count and turned
                        // back into a UTC DateTime.
                        res.Add(new DraroviaJornalDB(DateTime.FromFileTimeUtc(reader.GetInt64(1)), reader.GetString(0), reader.GetInt32(3)));
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Empties table1 inside a transaction, so the delete takes effect only on commit.
        /// </summary>
        public static void DeleteAll()
        {
            if (IsEmptyPathDB())
                return;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (var transaction = m_dbConnection.BeginTransaction())
                {
                    SQLiteCommand command_ = new SQLiteCommand("DELETE FROM table1", m_dbConnection,transaction);
                    command_.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Upserts the login record: it reads the first table2 row's id and updates that row, or
        /// inserts a new row when no positive id was found.
        /// </summary>
        public static void UpdateData(DraroviaLoginDB loginData)
        {
            if (IsEmptyPathDB())
                return;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                // Stays 0 when table2 has no rows; only the first row returned is used, even if
                // there are several.
                int uid = 0;
                using (SQLiteCommand command_ = new SQLiteCommand("select id from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            uid = reader.GetInt32(0);
                        }
                    }
                }

                using (var transaction = m_dbConnection.BeginTransaction())
                {
                    if (uid > 0)
                    {
                        // The id comes from the database as an int, so it is formatted straight
                        // into the SQL; the other values are bound as parameters, with nulls
                        // stored as empty strings.
                        SQLiteCommand command_ = new SQLiteCommand(String.Format("update table2 set " +
                                                                                  "login=@login,password=@password,datelogin=@datelogin,status=@status,instance=@instance,deviceid=@deviceid where id={0}", uid), m_dbConnection, transaction);
                        command_.Parameters.AddWithValue("@login", loginData.login ?? "");
                        command_.Parameters.AddWithValue("@password", loginData.password ?? "");
                        command_.Parameters.AddWithValue("@datelogin", loginData.datetimelogin.ToFileTimeUtc().ToString());
                        command_.Parameters.AddWithValue("@status", loginData.status);
                        command_.Parameters.AddWithValue("@instance", loginData.instance ?? "");
                        command_.Parameters.AddWithValue("@deviceid", loginData.deviceid ?? "");
                        command_.ExecuteNonQuery();
                    }
                    else
                    {
                        // A new row gets an empty guidinstance; UpdateGUIDInstance fills it in
                        // later by updating this same row.
                        SQLiteCommand command_ = new SQLiteCommand("insert into table2 (login,password,datelogin,status,instance,deviceid,guidinstance) values" +
                                                                   "(@login,@password,@datelogin,@status,@instance,@deviceid,'')", m_dbConnection, transaction);
                        command_.Parameters.AddWithValue("@login", loginData.login ?? "");
                        command_.Parameters.AddWithValue("@password", loginData.password ?? "");
                        command_.Parameters.AddWithValue("@datelogin", loginData.datetimelogin.ToFileTimeUtc().ToString());
                        command_.Parameters.AddWithValue("@status", loginData.status);
                        command_.Parameters.AddWithValue("@instance", loginData.instance ?? "");
                        command_.Parameters.AddWithValue("@deviceid", loginData.deviceid ?? "");
                        command_.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the first table2 row as a DraroviaLoginDB, or null when there is no path or no
        /// row.
        /// </summary>
        public static DraroviaLoginDB GetLoginData()
        {
            if (IsEmptyPathDB())
                return null;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand("select login,password,datelogin,status,instance,deviceid from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Fallback time used when the stored datelogin cannot be read as a
                            // 64-bit number, for example the empty string written by
                            // UpdateGUIDInstance's placeholder row.
                            DateTime datelogin = DateTime.UtcNow;
                            // Any exception from reading or converting the date is swallowed, so
                            // the record is still returned, with the current UTC time as its login
                            // time.
                            try
                            {
                                datelogin = DateTime.FromFileTimeUtc(reader.GetInt64(2));
                            }
                            catch
                            { }
                            return new DraroviaLoginDB(reader.GetString(0), reader.GetString(1), reader.GetInt32(3), reader.GetString(4), reader.GetString(5), datelogin);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True when any table2 row has a password equal to the argument; a null argument is
        /// compared as an empty string.
        /// </summary>
        public static bool CheckPassword(string password)
        {
            if (IsEmptyPathDB())
                return false;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand("select id from table2 where password=@password", m_dbConnection))
                {
                    command_.Parameters.AddWithValue("@password", password ?? "");
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        return reader.Read();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the password of the first table2 row; when there is no row it only commits an
        /// empty transaction and nothing is inserted.
        /// </summary>
        public static void ResetPassword()
        {
            if (IsEmptyPathDB())
                return;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                int uid = 0;
                using (SQLiteCommand command_ = new SQLiteCommand("select id from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            uid = reader.GetInt32(0);
                        }
                    }
                }
                using (var transaction = m_dbConnection.BeginTransaction())
                {
                    if (uid > 0)
                    {
                        SQLiteCommand command_ = new SQLiteCommand(String.Format("update table2 set password='' where id={0}", uid), m_dbConnection, transaction);
                        command_.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// True only when the first table2 row has a non-empty login and a non-empty password;
        /// false when there is no row or no path.
        /// </summary>
        public static bool LoginValid()
        {
            if (IsEmptyPathDB())
                return false;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand("select login,password from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return (!String.IsNullOrEmpty(reader.GetString(0)) && !String.IsNullOrEmpty(reader.GetString(1)));
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the status of the first table2 row. Every exception, including a failed open, is
        /// caught by the outer handler, so callers never see a failure from this method.
        /// </summary>
        public static void UpdateStatus(int status)
        {
            if (IsEmptyPathDB())
                return;

            try
            {

                using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
                {
                    m_dbConnection.Open();
                    int uid = 0;
                    using (SQLiteCommand command_ = new SQLiteCommand("select id from table2", m_dbConnection))
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            uid = reader.GetInt32(0);
                        }
                    }
                    // Declared outside the try so the catch block can reach the transaction to
                    // roll it back before rethrowing.
                    SQLiteTransaction transaction = null;
                    try
                    {
                        using (transaction = m_dbConnection.BeginTransaction())
                        {
                            if (uid > 0)
                            {
                                // status and uid are both ints, so formatting them into the SQL
                                // text yields only numbers.
                                using (SQLiteCommand command_ = new SQLiteCommand(String.Format("update table2 set status={0} where id={1}", status, uid), m_dbConnection, transaction))
                                {
                                    command_.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                        }
                    }
                    catch (SQLiteException)
                    {
                        // The null check covers a failure inside BeginTransaction itself, before
                        // the variable was assigned.
                        transaction?.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the status of the first table2 row, and 0 when there is no path or no row, so
        /// callers cannot tell a stored 0 from a missing record.
        /// </summary>
        public static int GetStatusFilter()
        {
            if (IsEmptyPathDB())
                return 0;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand("select status from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.GetInt32(0);
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the guidinstance of the first table2 row, or an empty string when there is no
        /// path or no row.
        /// </summary>
        public static string GetGUIDInstance()
        {
            if (IsEmptyPathDB())
                return String.Empty;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand("select guidinstance from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.GetString(0);
                        }
                    }
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Stores the guidinstance value. When table2 has no row yet, it inserts a placeholder row
        /// with empty strings and status 0, so a later UpdateData finds that row and updates it
        /// instead of adding a second one.
        /// </summary>
        public static void UpdateGUIDInstance(string guidinstance)
        {
            if (IsEmptyPathDB())
                return;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                int uid = 0;
                using (SQLiteCommand command_ = new SQLiteCommand("select id from table2", m_dbConnection))
                {
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            uid = reader.GetInt32(0);
                        }
                    }
                }

                using (var transaction = m_dbConnection.BeginTransaction())
                {
                    if (uid > 0)
                    {
                        using (SQLiteCommand command_ = new SQLiteCommand(String.Format("update table2 set guidinstance=@guidinstance where id={0}", uid), m_dbConnection, transaction))
                        {
                            command_.Parameters.AddWithValue("@guidinstance", guidinstance ?? "");
                            command_.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // datelogin is written as an empty string here, which is why GetLoginData
                        // guards its date read with a fallback.
                        using (SQLiteCommand command_ = new SQLiteCommand("insert into table2 (login,password,datelogin,status,instance,deviceid,guidinstance) values " +
                                                                          "('','','',0,'','',@guidinstance)", m_dbConnection, transaction))
                        {
                            command_.Parameters.AddWithValue("@guidinstance", guidinstance ?? "");
                            command_.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Upserts one token per SID in table3: it finds the first row whose loginSID matches and
        /// overwrites all three columns, or inserts a new row when none matches. A null SID is
        /// stored and matched as an empty string.
        /// </summary>
        public static void AddToken(string loginOS, string loginSID, string token)
        {
            if (IsEmptyPathDB())
                return;

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                int uid = 0;
                using (SQLiteCommand command_ = new SQLiteCommand("select id from table3 where loginSID=@loginSID", m_dbConnection))
                {
                    command_.Parameters.AddWithValue("@loginSID", loginSID ?? "");
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            uid = reader.GetInt32(0);
                        }
                    }
                }

                // Kept outside the try so the catch can roll back a transaction that was started
                // and then rethrow the SQLiteException to the caller.
                SQLiteTransaction transaction = null;
                try
                {
                    using (transaction = m_dbConnection.BeginTransaction())
                    {
                        string sql;
                        // Only the statement text differs between the two branches; both share the
                        // same parameter bindings below.
                        if (uid > 0)
                        {
                            sql = string.Format("update table3 set loginOS=@loginOS,loginSID=@loginSID,token=@token where id={0}", uid);
                        }
                        else
                        {
                            sql = "insert into table3 (loginOS,loginSID,token) values (@loginOS,@loginSID,@token)";
                        }
                        using (SQLiteCommand command_ = new SQLiteCommand(sql, m_dbConnection, transaction))
                        {
                            command_.Parameters.AddWithValue("@loginOS", loginOS ?? "");
                            command_.Parameters.AddWithValue("@loginSID", loginSID ?? "");
                            command_.Parameters.AddWithValue("@token", token ?? "");
                            command_.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                catch (SQLiteException)
                {
                    transaction?.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the token of the first table3 row whose loginSID equals the argument, with null
        /// matched as an empty string; it returns an empty string when there is no path or no
        /// matching row.
        /// </summary>
        public static string GetToken(string SID)
        {
            if (IsEmptyPathDB())
                return "";

            using (SQLiteConnection m_dbConnection = new SQLiteConnection(m_connectionString))
            {
                m_dbConnection.Open();
                using (SQLiteCommand command_ = new SQLiteCommand("select token from table3 where loginSID=@loginSID", m_dbConnection))
                {
                    command_.Parameters.AddWithValue("@loginSID", SID ?? "");
                    using (SQLiteDataReader reader = command_.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.GetString(0);
                        }
                    }
                }
            }

            return String.Empty;
        }
    }
}
