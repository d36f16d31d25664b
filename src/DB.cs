/*
 * Moves registrations that were never verified and whose deadline has passed out of the register
 * table into register_deleted, collecting a text log of each step along the way. The constructor
 * stores the connection settings and starts the log, and OpenConnectionMYSQL must succeed before
 * moveTableRegister is called, since every query uses the connection it opens. moveTableRegister
 * reads the deadline length in days, scans unverified rows, pushes each deadline off weekends,
 * gathers the overdue IDs into one comma-separated list and hands it to the insert-then-delete
 * step. Errors are caught, printed to the console and appended to logScheduler rather than thrown.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scheduler_MoveTableRegister
{
    public class DB
    {
        /// <summary>
        /// Opened by OpenConnectionMYSQL and shared by every query method; the caller closes it, as
        /// Main does.
        /// </summary>
        public MySqlConnection connectionMYSQL;
        public string server;
        public string database;
        public string uid;
        public string password;
        /// <summary>
        /// Holds the outcome of the last connection attempt, either a success text or an error
        /// description, for the caller to print.
        /// </summary>
        public string message;
        /// <summary>
        /// Accumulates the log lines of one run in order; nothing in this class writes it out, so
        /// the caller reads it after the work is done.
        /// </summary>
        public List<String> logScheduler = new List<string>();
        private string connectionString;
        public DB(string host, string dtb, string user, string pass)
        {
            server = host;
            database = dtb;
            uid = user;
            password = pass;
            WriteLog();
        }

        private void WriteLog()
        {
            logScheduler.Add("======Start Scheduler " + DateTime.Now.ToString() + " ================ ");
        }

        public bool OpenConnectionMYSQL()
        {
            // A new connection is built on each call from the current field values, so changes to
            // server, database, uid or password take effect on the next call.
            connectionString = "SERVER=" + server + ";DATABASE=" + database +
                      ";UID=" + uid + ";PASSWORD=" + password + ";";

            connectionMYSQL = new MySqlConnection(connectionString);
            try
            {
                connectionMYSQL.Open();
                message = "Database Connected";
                logScheduler.Add(message);
                return true;
            }catch(MySqlException ex)
            {
                // Number 0 is reported when the server can't be reached and 1045 when access is
                // denied; any other code keeps the full exception text.
                switch (ex.Number)
                {
                    case 0:
                        message = "Cannot connect to server.";
                        break;
                    case 1045:
                        message = "Invalid username/password, please try again";
                        break;
                    default:
                        message = ex.ToString();
                        break;
                }
                logScheduler.Add("Error : " + message);
                return false;
            }
        }

        public void moveTableRegister()
        {
            logScheduler.Add("Proses query database...");
            // The deadline length is read once before scanning, so every row in this run uses the
            // same number of days.
            int longtime = Longtime();
            prosesMoveTableRegister(longtime);
            logScheduler.Add("Proses query database finish...");
        }
        private void prosesMoveTableRegister(int longtime)
        {
            MySqlDataReader MySqlDataReader = null;
            List<int> listidtoMoved = new List<int>();
            String id = "";
            DateTime deadline;
            DateTime now = DateTime.Now;
            try
            {
                // Only rows with no matching register_verification entry are considered, and the
                // database adds the day count to RegisterAT so each row arrives with its raw
                // deadline.
                string query  = "select a.ID,DATE_ADD(a.RegisterAT, INTERVAL "+longtime+" DAY) as date_add from db_admission.register as a where a.ID not in (select a.RegisterID from db_admission.register_verification as a)";
                MySqlCommand cmd = new MySqlCommand(query, connectionMYSQL);
                MySqlDataReader = cmd.ExecuteReader();
                while (MySqlDataReader.Read())
                {
                    deadline = MySqlDataReader.GetDateTime("date_add");
                    deadline = passHariLibur(deadline);
                    TimeSpan days = deadline.Subtract(now);
                    // TimeSpan.Days drops the fraction, so a row is moved only once its deadline
                    // is at least a full day past: RegisterAT Monday 10:00 with 2 days gives
                    // Wednesday 10:00, which is moved from Thursday 10:00 on.
                    if (days.Days < 0)
                    {
                        listidtoMoved.Add(MySqlDataReader.GetInt32("ID"));
                    }
                }
                // The reader has to be closed before the next command runs, since the connection
                // can carry only one open reader at a time.
                MySqlDataReader.Close();
                if (listidtoMoved.Count > 0)
                {
                    // Joins the IDs with commas and no trailing comma: 5, 8, 9 becomes "5,8,9" and
                    // a single 5 becomes "5".
                    for (int i = 0; i < listidtoMoved.Count; i++)
                    {
                        if (listidtoMoved.Count == 1)
                        {
                            id += listidtoMoved[i];
                        }
                        else if (i == 0)
                        {
                            id += listidtoMoved[i] + ",";
                        }
                        else if (i == listidtoMoved.Count - 1)
                        {
                            id += listidtoMoved[i];
                        }
                        else
                        {
                            id += listidtoMoved[i] + ",";
                        }
                    }
                    logScheduler.Add(" Proses record to moved with count : " + listidtoMoved.Count);
                    moveTableRegisterQuery(id);
                    logScheduler.Add(" End Proses Record to moved");
                }
                else
                {
                    logScheduler.Add(" No row to moved");
                }
            }
            catch(Exception e)
            {
                // A failure during the scan or the move is only logged, so the run goes on and
                // Main still closes the connection and writes the log.
                Console.WriteLine("Error: {0}", e.ToString());
                logScheduler.Add("Error : "+e.ToString());
            }
        }

        /// <summary>
        /// Copies the rows into register_deleted with today's date as DeletedAT, then deletes them
        /// from register. The insert must run first, or the rows are gone before they are copied.
        /// Both run in one transaction, so a failed delete leaves the rows in register alone.
        /// </summary>
        private void moveTableRegisterQuery(string id)
        {
            MySqlTransaction transaction = connectionMYSQL.BeginTransaction();
            MySqlCommand cmd = new MySqlCommand();
            String query = "insert into db_admission.register_deleted (RegisterID,Name,Email,MomenUnix,SchoolID,PriceFormulir,RegisterAT,DeletedAT) select a.*,CURDATE() from db_admission.register as a where a.ID in (" + id + ")";
            cmd.Connection = connectionMYSQL;
            cmd.CommandText = query;
            cmd.Prepare();
            cmd.ExecuteNonQuery();

            query = "delete from db_admission.register where ID in (" + id + ")";
            cmd = new MySqlCommand();
            cmd.Connection = connectionMYSQL;
            cmd.CommandText = query;
            cmd.Prepare();
            cmd.ExecuteNonQuery();
            transaction.Commit();
        }

        private DateTime passHariLibur(DateTime date_add)
        {
            // Saturday moves forward two days and Sunday one, so both land on Monday.
            int passDays = 2;
            switch (date_add.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    date_add = date_add.AddDays(1);
                    break;
                case DayOfWeek.Saturday:
                    date_add = date_add.AddDays(passDays);
                    break;
            }
            // Weekdays come back unchanged, and a shifted date keeps its time of day.
            return date_add;
        }

        private int Longtime()
        {
            MySqlDataReader MySqlDataReader = null;
            // Two days is used when no active deadline_register row exists or the query fails.
            int longtime = 2;
            try
            {
                string query = "select Longtime from db_admission.deadline_register as a where a.active = 1 order by a.CreateAT desc limit 1";
                MySqlCommand cmd = new MySqlCommand(query, connectionMYSQL);
                MySqlDataReader = cmd.ExecuteReader();
                // The query returns at most one row, the newest active setting by CreateAT, so the
                // loop sets the value once or not at all.
                while (MySqlDataReader.Read())
                {
                    longtime = MySqlDataReader.GetInt32(0);
                }
                MySqlDataReader.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.ToString());
                logScheduler.Add("Error : " + e.ToString());
                // The null check covers a failure that happens before the reader is created.
                MySqlDataReader?.Close();
            }
            return longtime;
        }
    }
}
