/*
 * Integration tests drive the scheduler's DB class against a live database. Each test starts from
 * emptied register, verification, deleted and deadline tables, seeds rows through small SQL
 * helpers, runs one move pass and checks which registrations stayed, what was copied to
 * register_deleted and what the log says. Every helper opens its own connection per statement, so
 * the steps share no connection state.
 */
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scheduler_MoveTableRegister.Tests
{
    /// <summary>
    /// Runs against the MariaDB that db/setup.sh starts, with the credentials src/Program.cs names.
    /// </summary>
    public class DBTests
    {
        private const string ConnectionString = "SERVER=localhost;DATABASE=db_admission;UID=root;PASSWORD=;";

        public DBTests()
        {
            // xUnit builds a new instance for every test, so this wipe runs before each one. Test
            // parallelization is disabled for the assembly, so no test sees another's rows.
            Sql("delete from register; delete from register_verification; delete from register_deleted; delete from deadline_register");
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row of the first result set, or null
        /// when a statement such as a delete yields none. The connection is disposed once it
        /// returns.
        /// </summary>
        private static object Sql(string query, params (string Name, object Value)[] parameters)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                var cmd = new MySqlCommand(query, connection);
                foreach (var (name, value) in parameters)
                {
                    cmd.Parameters.AddWithValue(name, value);
                }
                return cmd.ExecuteScalar();
            }
        }

        private static int Register(string name, DateTime registerAt)
        {
            // The insert yields no result set, so the scalar is the id from last_insert_id. The
            // fixed MomenUnix, SchoolID and price values are the ones the overdue test expects to
            // find copied.
            return Convert.ToInt32(Sql("insert into register (Name,Email,MomenUnix,SchoolID,PriceFormulir,RegisterAT) values (@name,@email,'1700000000',7,150000,@at); select last_insert_id()",
                ("@name", name), ("@email", name + "@mail.test"), ("@at", registerAt)));
        }

        private static void Deadline(int longtime, int active, DateTime createAt)
        {
            Sql("insert into deadline_register (Longtime,active,CreateAT) values (@longtime,@active,@at)",
                ("@longtime", longtime), ("@active", active), ("@at", createAt));
        }

        private static bool InRegister(int id)
        {
            return Convert.ToInt32(Sql("select count(*) from register where ID = @id", ("@id", id))) == 1;
        }

        private static DB RunPass()
        {
            DB db = new DB("localhost", "db_admission", "root", "");
            // Asserting the connection here makes a database outage fail at this point, not at a
            // later row check.
            Assert.True(db.OpenConnectionMYSQL());
            db.moveTableRegister();
            return db;
        }

        [Fact]
        public void WrongPasswordIsRefusedAndLogged()
        {
            DB db = new DB("localhost", "db_admission", "root", "wrong");

            Assert.False(db.OpenConnectionMYSQL());
            Assert.Equal("Invalid username/password, please try again", db.message);
            Assert.Contains("Error : Invalid username/password, please try again", db.logScheduler);
        }

        [Fact]
        public void OverdueUnverifiedRegistrationIsMovedToRegisterDeleted()
        {
            // With the deadline table empty, the default two-day deadline applies. A ten-day-old
            // row without verification is overdue. The verified row is kept despite its age, and
            // the fresh one is still within the deadline.
            DateTime tenDaysAgo = DateTime.Now.AddDays(-10).Date.AddHours(9);
            int overdue = Register("overdue", tenDaysAgo);
            int verified = Register("verified", tenDaysAgo);
            int fresh = Register("fresh", DateTime.Now);
            Sql("insert into register_verification (RegisterID) values (@id)", ("@id", verified));

            DB db = RunPass();

            Assert.False(InRegister(overdue));
            Assert.True(InRegister(verified));
            Assert.True(InRegister(fresh));
            // The moved row must carry every original column, with DeletedAT set to today's date.
            Assert.Equal(1L, Convert.ToInt64(Sql(
                "select count(*) from register_deleted where RegisterID = @id and Name = 'overdue' and Email = 'overdue@mail.test' and MomenUnix = '1700000000' and SchoolID = 7 and PriceFormulir = 150000 and RegisterAT = @at and DeletedAT = @today",
                ("@id", overdue), ("@at", tenDaysAgo), ("@today", DateTime.Today))));
            Assert.Contains(" Proses record to moved with count : 1", db.logScheduler);
        }

        [Fact]
        public void ScheduledRunsAppendTheirBlocksToOneLogFile()
        {
            string before = Directory.GetCurrentDirectory();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Calls the program's entry point directly, twice, inside a temporary directory, so
            // its relative log path lands there.
            MethodInfo main = typeof(DB).Assembly.EntryPoint;
            try
            {
                Directory.SetCurrentDirectory(dir);
                main.Invoke(null, new object[] { new string[0] });
                main.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // The working directory is process-wide, so it is restored even if Main throws.
                Directory.SetCurrentDirectory(before);
            }

            Assert.Equal(new[] { "logSchecduler.log" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            string[] lines = File.ReadAllLines(Path.Combine(dir, "logSchecduler.log"));
            // Both runs see empty tables, so each appends one start line, one connect line and one
            // no-row line to the same file.
            Assert.Equal(2, lines.Count(l => l.StartsWith("======Start Scheduler")));
            Assert.Equal(2, lines.Count(l => l == "Database Connected"));
            Assert.Equal(2, lines.Count(l => l == " No row to moved"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DeadlineIsNewestActiveLongtimeElseTwoDays()
        {
            // The margins keep each row clear of the weekend rule, which moves a deadline up to two days later.
            Deadline(20, 1, DateTime.Now.AddDays(-2));
            // Expects the newest active row to set the deadline: five days, not twenty, with the
            // inactive row ignored. The ten-day registration goes and the four-day one stays.
            Deadline(5, 1, DateTime.Now.AddDays(-1));
            Deadline(0, 0, DateTime.Now);
            int tenDays = Register("ten", DateTime.Now.AddDays(-10));
            int fourDays = Register("four", DateTime.Now.AddDays(-4));
            RunPass();
            Assert.False(InRegister(tenDays));
            Assert.True(InRegister(fourDays));

            Sql("delete from register; delete from deadline_register");
            // When only an inactive row exists, the test expects the two-day fallback, so a
            // six-day-old registration is moved.
            Deadline(30, 0, DateTime.Now);
            int sixDays = Register("six", DateTime.Now.AddDays(-6));
            RunPass();
            Assert.False(InRegister(sixDays));
        }

        [Fact]
        public void DeadlinePassedByLessThanADayIsNotYetMoved()
        {
            // Against the two-day default, this registration is 23 hours short of three days, and
            // the test expects it to be kept.
            int id = Register("almost", DateTime.Now.AddDays(-2).AddHours(-23));

            DB db = RunPass();

            Assert.True(InRegister(id));
            Assert.Contains(" No row to moved", db.logScheduler);
        }

        [Fact]
        public void WeekendDeadlinesAreMovedToMonday()
        {
            // The weekend shift is a private instance method, so it is reached through reflection
            // on an unopened DB.
            MethodInfo passHariLibur = typeof(DB).GetMethod("passHariLibur", BindingFlags.NonPublic | BindingFlags.Instance);
            DB db = new DB("localhost", "db_admission", "root", "");
            Func<DateTime, DateTime> pass = date => (DateTime)passHariLibur.Invoke(db, new object[] { date });

            // The first two inputs fall on a weekend and should both map to the following Monday.
            // The third is a weekday and should come back unchanged.
            Assert.Equal(new DateTime(2026, 12, 14), pass(new DateTime(2026, 12, 12)));
            Assert.Equal(new DateTime(2026, 12, 14), pass(new DateTime(2026, 12, 13)));
            Assert.Equal(new DateTime(2026, 12, 16), pass(new DateTime(2026, 12, 16)));
        }
    }
}
