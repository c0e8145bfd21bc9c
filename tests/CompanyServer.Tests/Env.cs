using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanyServer.Tests
{
    /// <summary>
    /// The tests' world, in their own folder as the program's is beside it: a fresh local database
    /// from src/schema.sql and src/settings.sql, a fresh JK database, and the SMS / chat-room
    /// stand-in server on port 18081 with its records in records/.
    /// </summary>
    public static class Env
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Records = Path.Combine(Folder, "records");
        private static Process server;

        public static string Today => DateTime.Now.ToString("yyyy-MM-dd");

        public static void Reset()
        {
            // The tests' config names this proxy too; set here as well so that no request can leave this machine.
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:18081");
            foreach (string file in Directory.GetFiles(Folder, "*.db*"))
            {
                File.Delete(file);
            }
            if (Directory.Exists(Records))
            {
                Directory.Delete(Records, true);
            }
            Directory.CreateDirectory(Records);
            Exec("PRAGMA journal_mode=WAL;" + File.ReadAllText(Path.Combine(Folder, "schema.sql")) + File.ReadAllText(Path.Combine(Folder, "settings.sql")));
            ExecJk("PRAGMA journal_mode=WAL;" + File.ReadAllText(Path.Combine(Folder, "jk_schema.sql")));
            StartServer();
        }

        private static void StartServer()
        {
            if (server != null)
            {
                return;
            }
            // A server of an earlier run stops within a second of that run's end.
            for (int i = 0; i < 50 && Listening(); i++)
            {
                Thread.Sleep(100);
            }
            var start = new ProcessStartInfo("python3", "sms_room_server.py 18081 \"" + Records + "\" " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The server keeps the real clock when the tests run under faketime.
            start.EnvironmentVariables.Remove("LD_PRELOAD");
            server = Process.Start(start);
            for (int i = 0; i < 100 && !Listening(); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>Pauses (SIGSTOP) or resumes the stand-in server: a request to a paused server waits for its answer.</summary>
        public static void PauseServer(bool pause) => Process.Start("kill", (pause ? "-STOP " : "-CONT ") + server.Id).WaitForExit();

        /// <summary>
        /// Runs body while every request gets this page in place of a JSON reply, from a gateway of the
        /// test's own on port 18082 (as an overloaded gateway answers); returns how many requests came.
        /// </summary>
        public static int WithErrorPage(string page, Action body)
        {
            int requests = 0;
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 18082);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }
                            byte[] data = System.Text.Encoding.UTF8.GetBytes(page);
                            byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(data, 0, data.Length);
                            Interlocked.Increment(ref requests);
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            System.Net.IWebProxy previous = System.Net.WebRequest.DefaultWebProxy;
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:18082");
            try
            {
                body();
            }
            finally
            {
                System.Net.WebRequest.DefaultWebProxy = previous;
                listener.Stop();
            }
            return requests;
        }

        private static bool Listening()
        {
            try
            {
                new TcpClient("127.0.0.1", 18081).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void Exec(string sql, params object[] args) => Run("yqzb.db", sql, args, c => c.ExecuteNonQuery());

        public static void ExecJk(string sql, params object[] args) => Run("jk.db", sql, args, c => c.ExecuteNonQuery());

        public static List<Dictionary<string, object>> Rows(string sql, params object[] args) => Run("yqzb.db", sql, args, ReadAll);

        public static List<Dictionary<string, object>> JkRows(string sql, params object[] args) => Run("jk.db", sql, args, ReadAll);

        public static long Count(string sql, params object[] args) => Convert.ToInt64(Run("yqzb.db", sql, args, c => c.ExecuteScalar()));

        /// <summary>Inserts one row: Insert("report_school", "SchoolCode", "s1", "SchoolName", "A", ...).</summary>
        public static void Insert(string table, params object[] namesAndValues)
        {
            var names = namesAndValues.Where((o, i) => i % 2 == 0).Cast<string>().ToList();
            Exec("insert into " + table + " (" + string.Join(",", names) + ") values (" + string.Join(",", names.Select((n, i) => "@p" + i)) + ")",
                namesAndValues.Where((o, i) => i % 2 == 1).ToArray());
        }

        /// <summary>A school with its community and county; phones are its contact and leader numbers.</summary>
        public static void School(string code, string county, string type, string phone, string leaderPhone)
        {
            if (Count("select count(*) from report_community where CommunityCode=@p0", county + "c") == 0)
            {
                Insert("report_community", "CommunityCode", county + "c", "CommunityName", county + "街道");
                Insert("report_county", "countyname", county);
            }
            Insert("report_school", "SchoolCode", code, "SchoolName", code + "学校", "SchoolTypeName", type, "CityName", "上海市", "CountyName", county,
                "CommunityName", county + "c", "Contacts", "联系人", "ContactsPhone", phone, "LContactsPhone", leaderPhone);
        }

        /// <summary>A 新发 absence of a student with one detail row per disease code.</summary>
        public static void Absence(string code, string school, DateTime date, string grade, string cls, params string[] diseaseCodes)
        {
            Insert("report_student_absence", "AbsenceCode", code, "SchoolCode", school, "AbsenceDate", date.ToString("yyyy-MM-dd"), "Grade", grade, "Class", cls,
                "StudentName", "学生" + code, "Casenature", "新发", "OtherDisease", "其他" + code, "CreateDate", date);
            foreach (string disease in diseaseCodes)
            {
                Insert("report_absencedetail", "AbsenceCode", code, "DiseaseCode", disease);
            }
        }

        private static T Run<T>(string db, string sql, object[] args, Func<SqliteCommand, T> body)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, db)))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        command.Parameters.Add(new SqliteParameter("@p" + i, args[i] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : args[i]));
                    }
                    return body(command);
                }
            }
        }

        private static List<Dictionary<string, object>> ReadAll(SqliteCommand command)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object value;
                        try
                        {
                            value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        catch (FormatException)
                        {
                            value = reader.GetString(i);
                        }
                        row[reader.GetName(i)] = value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>The texts the SMS stand-in was given: (number, content).</summary>
        public static List<(string Phone, string Content)> Texts()
        {
            string file = Path.Combine(Records, "sms.jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).Select(o => ((string)o["phone"], (string)o["content"])).ToList()
                : new List<(string, string)>();
        }

        /// <summary>The window as Program creates and shows it.</summary>
        public static 上海直报 Window()
        {
            var window = new 上海直报();
            window.Show();
            return window;
        }

        /// <summary>One pass of the window's timer, as the background worker runs it.</summary>
        public static void Pass(上海直报 window) => Call(window, "backgroundWorker1_DoWork", null, null);

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        public static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        /// <summary>Clicks the button and returns the text of the message box it shows ("" for none), closing it.</summary>
        public static string Click(Button button)
        {
            string text = "";
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                if (box != null)
                {
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    box.Close();
                }
            };
            timer.Start();
            button.PerformClick();
            timer.Stop();
            return text;
        }
    }
}
