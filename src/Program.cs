/*
 * Runs one pass of the move job against a local database and then saves the log collected by DB to
 * a file. The log is written even when the connection fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Scheduler_MoveTableRegister
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Check Connection to DB");

            DB db = new DB("localhost","db_admission","root","");
            if (db.OpenConnectionMYSQL())
            {
                Console.WriteLine("..."+db.message+"...");
                Console.WriteLine("...Proses...");
                db.moveTableRegister();
                // Closed only on the success path, because the connection is open only there.
                db.connectionMYSQL.Close();
            }
            else
            {
                Console.WriteLine("..."+db.message+"...");
            }
            // Written whether or not the connection succeeded, so connection errors reach the file too.
            processWriteLog(db.logScheduler);
            Console.WriteLine("...Finish...");

        }

        private static void processWriteLog(List<String> logScheduler)
        {
            // A relative name, so the file lands in the process's working directory.
            string path = "logSchecduler.log";
            // A missing file is created with this run's entries; an existing one keeps its content
            // and the new entries go after it, so runs pile up in one file, each starting with the
            // start banner.
            if (!File.Exists(path))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(path))
                {
                    for (int i = 0; i < logScheduler.Count; i++)
                    {
                        sw.WriteLine(logScheduler[i]);
                    }
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(path))
                {
                    for (int i = 0; i < logScheduler.Count; i++)
                    {
                        sw.WriteLine(logScheduler[i]);
                    }
                }
            }
        }
    }
}
