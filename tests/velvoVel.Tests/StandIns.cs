using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Data.SqlClient;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using velvoVel;
using velvoVel.Common;
using Xunit;

namespace velvoVel.Tests
{
    /// <summary>Starts the stand-ins of stubs/ on a fresh database (schema, reference data, the tests' rows) for the whole run.</summary>
    public class StandIns : IDisposable
    {
        public const string Folder = "/tmp/velvoVel-tests";
        /// <summary>
        /// Computed once, when the type is first used, by walking up from the test binaries'
        /// folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Static so that CheckRunning, which Api calls without an instance, sees the processes
        /// this instance started.
        /// </summary>
        static readonly Dictionary<string, Process> processes = new Dictionary<string, Process>();

        public StandIns()
        {
            // Under Mono, System.Web's configuration takes over ConfigurationManager once the site's code touches it (the
            // SOAP client does). As in the web host, it then reads Web.config (a copy of App.config) of the application.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            // Mono's settings provider reads machine.config outside a web host: hand Properties.Settings the push
            // service's address that App.config holds, as the web host's provider reads it from Web.config.
            XmlDocument config = new XmlDocument();
            config.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Properties.Settings is found by name in the site's assembly through reflection;
            // GetValue(null) reads its static Default instance. The indexer below changes the
            // value held in memory for this process only.
            SettingsBase settings = (SettingsBase)typeof(WebApiConfig).Assembly.GetType("velvoVel.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["velvoVel_PushNotificationMPService_MP"] = config.SelectSingleNode("//setting[@name='velvoVel_PushNotificationMPService_MP']/value").InnerText;
            // Removing the previous run's folder keeps old logs, mail files and the old database
            // out of what tests count and read.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            // Also creates Folder itself, since CreateDirectory makes every missing parent.
            Directory.CreateDirectory(Path.Combine(Folder, "mail"));
            string tests = Path.Combine(Root, "tests", "velvoVel.Tests");
            Start("SqlServer", 14331, Folder + "/velvoVel.db " + Path.Combine(Root, "db", "schema.sql") + " " + Path.Combine(Root, "db", "data.sql") + " " + Path.Combine(tests, "testdata.sql"));
            Start("PushService", 18091, ConfigurationManager.AppSettings["PushRecordFile"]);
            // The connection string and encryption key are wrapped in quotes so that spaces inside
            // them do not split them into several arguments.
            Start("CardProcessor", 18092, "\"" + ConfigurationManager.ConnectionStrings["velvoVel"].ConnectionString + "\" " + ConfigurationManager.AppSettings["ZPK"] + " \"" + ConfigurationManager.AppSettings["CVC_ENCRYPTION_KEY"] + "\" " + Path.Combine(tests, "cards.txt"));
        }

        void Start(string stub, int port, string arguments)
        {
            // Several build outputs may hold a matching dll, and the most recently written one is
            // used. First throws if none is found.
            string dll = Directory.GetFiles(Path.Combine(Root, "stubs", stub, "bin"), stub + ".dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Each stand-in writes what it prints to logs/<stand-in>.log, as under ./start.sh.
            Directory.CreateDirectory(Path.Combine(Folder, "logs"));
            // AutoFlush puts output in the file as it arrives, so Log can read it while the
            // process still runs.
            StreamWriter log = new StreamWriter(Path.Combine(Folder, "logs", stub + ".log")) { AutoFlush = true };
            Process process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The output and error events can fire on different threads at once; the lock keeps
            // their lines from interleaving in the shared writer.
            process.OutputDataReceived += (sender, e) => { lock (log) log.WriteLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (log) log.WriteLine(e.Data); };
            // Output is read asynchronously, so the child never blocks on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(stub, process);
            // Polls up to 200 times, 100 ms apart (about 20 seconds plus connect time), and stops
            // early once the process has exited.
            for (int i = 0; i < 200 && !process.HasExited; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception(stub + " did not start: " + Log(stub));
        }

        static string Log(string stub)
        {
            // FileShare.ReadWrite allows reading while Start's StreamWriter still holds the file
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(Folder, "logs", stub + ".log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// If no parent directory holds the solution file, GetDirectoryName eventually returns null
        /// and Path.Combine throws.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "velvoVel.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>A stand-in that ended during the tests fails the requests that follow, with what it printed.</summary>
        public static void CheckRunning()
        {
            foreach (KeyValuePair<string, Process> stub in processes.Where(p => p.Value.HasExited))
                throw new Exception(stub.Key + " ended during the tests (exit code " + stub.Value.ExitCode + "): " + Log(stub.Key));
        }

        public void Dispose()
        {
            foreach (Process p in processes.Values)
            {
                // Kill throws InvalidOperationException for a process that has already exited;
                // ignoring it lets the remaining processes still be killed.
                try { p.Kill(); } catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>
    /// Every test class names this collection, so xunit creates a single StandIns for all of them
    /// and runs those classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>Requests as the callers send them, through the Web API pipeline that WebApiConfig.Register sets up.</summary>
    public static class Api
    {
        /// <summary>
        /// One client serves the whole run. Its HttpServer handler runs the pipeline in memory,
        /// without opening a socket.
        /// </summary>
        static readonly HttpClient client = CreateClient();

        static HttpClient CreateClient()
        {
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // The base address lets tests pass relative routes such as "PushTransaction".
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        /// <summary>
        /// Pass null as session to omit the Session header. A string body is sent as is; any other
        /// object, including a JObject, is serialized with Json.NET.
        /// </summary>
        public static HttpResponseMessage Send(HttpMethod method, string url, object body = null, string session = "test-session")
        {
            StandIns.CheckRunning();
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if (session != null)
                request.Headers.Add("Session", session);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return client.SendAsync(request).Result;
        }

        public static JObject Get(string url, string session = "test-session")
        {
            // The response body must be a JSON object, or JObject.Parse throws.
            return JObject.Parse(Send(HttpMethod.Get, url, null, session).Content.ReadAsStringAsync().Result);
        }

        public static JObject Post(string url, object body, string session = "test-session")
        {
            return JObject.Parse(Send(HttpMethod.Post, url, body, session).Content.ReadAsStringAsync().Result);
        }
    }

    /// <summary>Reads what the jobs left in the database.</summary>
    public static class Db
    {
        public static object Scalar(string sql, params object[] parameters)
        {
            // Opens the same database the site uses, through the site's own connection string.
            using (SqlConnection con = new SqlConnection(Global.getInstance().conString))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand(sql, con);
                // Parameters are positional: the first value binds to @p0, the next to @p1, and so
                // on.
                for (int i = 0; i < parameters.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, parameters[i]);
                // Returns the first column of the first row, or null when no row matches.
                return cmd.ExecuteScalar();
            }
        }

        public static decimal Decimal(string sql, params object[] parameters)
        {
            // Convert.ToDecimal turns null (no row) into 0 but throws on a DBNull column value.
            return Convert.ToDecimal(Scalar(sql, parameters));
        }

        /// <summary>What was credited less what was debited to the user's wallet.</summary>
        public static decimal UserBalance(int userID)
        {
            return Decimal("select WS_CrBalance - WS_DrBalance from User_Balance where UserID = @p0", userID);
        }
    }
}
