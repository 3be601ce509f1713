/*
 * Starts the license service as a separate process on a free local port. Each run gets a fresh
 * temporary site folder, so it also has its own database. Its output is collected for error
 * messages. The class then gives tests HTTP helpers that post JSON, with optional Basic or cookie
 * credentials. Tests can also read the service's SQLite database directly. Dispose stops the
 * process and deletes the site folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Mono.Data.Sqlite;
using Xunit;

namespace LicenseService.Tests
{
    /// <summary>The service started by its run.sh (nginx + fastcgi-mono-server4) on a free port, in a temporary site with its own database.</summary>
    public sealed class LicenseServer : IDisposable
    {
        /// <summary>
        /// This folder is passed to run.sh as SITE. Scalar opens the database under it, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string site = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Output and error events arrive on other threads, so every append locks the builder.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();
        private readonly Process run;
        /// <summary>
        /// Cookies are not kept between calls, so a request carries a session only when Send is
        /// given one explicitly.
        /// </summary>
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false });
        private readonly string url;

        public LicenseServer()
        {
            // Binding to port 0 lets the system choose a free port. The listener is closed at once
            // so the service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            url = "http://127.0.0.1:" + port;

            // Walks up from the test output folder until it finds a parent holding
            // 001_LicenseService/run.sh.
            var repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "001_LicenseService", "run.sh"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            var start = new ProcessStartInfo("sh", $"\"{Path.Combine(repo, "001_LicenseService", "run.sh")}\" {port}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["SITE"] = site;
            start.EnvironmentVariables["BIN"] = AppContext.BaseDirectory;
            run = Process.Start(start);
            run.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            run.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            run.BeginOutputReadLine();
            run.BeginErrorReadLine();

            // Polls every half second. Connection errors arrive wrapped in AggregateException from
            // .Result and are ignored, and 502 means nginx is up but its backend is not yet
            // answering.
            for (var deadline = DateTime.Now.AddMinutes(2); ; Thread.Sleep(500))
            {
                try
                {
                    if (http.GetAsync(url + "/").Result.StatusCode != HttpStatusCode.BadGateway) break;
                }
                catch (AggregateException) { }
                // Any other status ends the wait. If two minutes pass or the process exits first,
                // the exception carries the collected output.
                if (DateTime.Now > deadline || run.HasExited) throw new Exception("The service did not start:\n" + log);
            }
        }

        /// <summary>POSTs the request as JSON; credentials are "user:password" for HTTP Basic, or a Cookie header.</summary>
        public HttpResponseMessage Send(string path, object request = null, string credentials = null, string cookie = null)
        {
            // A null request is sent as an empty JSON object, so every call has a body.
            var message = new HttpRequestMessage(HttpMethod.Post, url + path)
            {
                Content = new StringContent(new JavaScriptSerializer().Serialize(request ?? new object()), Encoding.UTF8, "application/json")
            };
            if (credentials != null)
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            if (cookie != null) message.Headers.Add("Cookie", cookie);
            return http.SendAsync(message).Result;
        }

        /// <summary>
        /// The assertion message includes the response body, so a wrong status shows the service's
        /// error. The body is deserialized only after the status matches.
        /// </summary>
        public T Post<T>(string request, object body, string credentials, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = Send("/json/reply/" + request, body, credentials);
            var text = Body(response);
            Assert.True(response.StatusCode == status, $"{response.StatusCode}: {text}");
            return new JavaScriptSerializer().Deserialize<T>(text);
        }

        public static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>The first value of a query on the service's database; the values fill @p0, @p1, ….</summary>
        public object Scalar(string sql, params object[] values)
        {
            // A new connection is opened on each call, so every read sees what the service has
            // committed so far.
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(site, "App_Data", "license.db")))
            using (var command = db.CreateCommand())
            {
                db.Open();
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++) command.Parameters.Add(new SqliteParameter("@p" + i, values[i]));
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill, then waits up to 30 seconds for run.sh to exit before
            // the folder is deleted.
            Process.Start("kill", "-TERM " + run.Id).WaitForExit();
            run.WaitForExit(30000);
            http.Dispose();
            Directory.Delete(site, true);
        }
    }
}
