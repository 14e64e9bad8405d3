/*
 * Exercises the REST management API over real HTTP. It checks a GET with CORS headers, an OPTIONS
 * preflight, a wrapped-object POST that creates and then finds a message, endpoint scripts fed a
 * raw body, calls on unknown or freshly compiled scripts, and a bad action that must answer 400
 * while the listener goes on. xUnit builds a new instance per test, so the constructor empties the
 * database, stores the Echo script and starts the harness each time. The static Lazy opens the
 * listener only once, and Dispose stops the harness after each test.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace DM.Service.Tests
{
    /// <summary>The REST management API over HTTP, as Program opens it with StartListener.</summary>
    public class RestTests : IDisposable
    {
        const string Base = "http://localhost:8001/";

        // Answers its data and caller, so the Stream body is seen to arrive.
        const string EchoScript = @"using DM.Library.Scripting;
public class Echo : IEndpointScript { public object Execute(string data, string userName) { return ""echo:"" + data; } }";

        // The listener stays open for the whole test run, as in the service: opened once.
        static readonly Lazy<bool> Listener = new Lazy<bool>(() =>
        {
            DispatchManagementControlProcessor.StartListener();
            // This is the value the constructor asserts, so a listener that failed to open fails
            // every test here.
            return DispatchManagementControlProcessor.Running;
        });

        public RestTests()
        {
            TestDatabase.Clear();
            ServiceHarness.AddScript("Echo", "Endpoint", EchoScript);
            ServiceHarness.Start();
            // Waits for the production compile, so the Echo script is ready before any request
            // reaches it.
            Assert.True(ServiceHarness.WaitFor(() => Program.MessageEventInstance.productionReady));
            Assert.True(Listener.Value);
        }

        public void Dispose()
        {
            ServiceHarness.Stop();
        }

        /// <summary>
        /// Writes a body only when one is given; an error status comes back as a WebException, and
        /// its response is returned instead so tests can assert on 400 answers.
        /// </summary>
        static HttpWebResponse Call(string method, string path, string contentType = null, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Base + path);
            request.Method = method;
            if (body != null)
            {
                request.ContentType = contentType;
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// Reads the whole body and disposes the response, freeing its connection even when the
        /// body is ignored; a leading byte order mark is trimmed so exact string comparisons hold.
        /// </summary>
        static string Text(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd().TrimStart('\uFEFF');
        }

        [Fact]
        public void GetAnswersJsonWithTheCorsHeaders()
        {
            var response = Call("GET", "summary");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.StartsWith("application/json", response.ContentType);
            Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
            Assert.Contains("\"Version\":\"R", Text(response));

            // An OPTIONS preflight on a POST route must answer 200 with the allowed methods and
            // headers.
            var options = Call("OPTIONS", "messages/create");
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Equal("GET, POST, OPTIONS", options.Headers["Access-Control-Allow-Methods"]);
            Assert.Equal("Content-Type, Accept, User-Name", options.Headers["Access-Control-Allow-Headers"]);
            Text(options);
        }

        [Fact]
        public void WrappedObjectPostCreatesTheMessage()
        {
            // The message is wrapped under a msg key; the find below wraps its filter under args.
            var response = Call("POST", "messages/create", "application/json",
                "{\"msg\": {\"Name\": \"Hello\", \"Context\": \"from rest\", \"UserDefinedKey\": \"K-1\"}}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Text(response);

            var found = Text(Call("POST", "messages/find", "application/json", "{\"args\": {\"UserDefinedKey\": \"K-1\"}}"));
            Assert.Contains("\"Data\":\"from rest\"", found);
            // Source is the caller's address, here the loopback.
            Assert.Contains("\"Source\":\"127.0.0.1\"", found);
        }

        [Fact]
        public void StreamPostRunsTheEndpointScript()
        {
            Assert.Equal("{\"Authorized\":true,\"IsError\":false,\"Result\":\"echo:plain text\"}",
                Text(Call("POST", "endpoint/post/Echo", "text/plain", "plain text")));
        }

        [Fact]
        public void ScriptCallsOnNamesWithoutStatisticsAnswerInsteadOfFaulting()
        {
            // An unknown name answers with Authorized false and an error message instead of
            // failing the request.
            Assert.Equal("{\"Authorized\":false,\"ErrorMessage\":\"Script Nope does not exist\"}",
                Text(Call("POST", "endpoint/script/Nope", "text/plain", "data")));

            // A script compiled through the API has no statistics entry until its first call.
            var echo2 = JsonConvert.SerializeObject(new { Name = "Echo2", MessageType = "Endpoint", Version = 1, Active = 1, Configuration = "{}", Script = EchoScript });
            Assert.Equal("{\"IsError\":false,\"ErrorMessage\":\"\"}", Text(Call("POST", "scripts/Echo2/compile", "text/plain", echo2)));
            Assert.Equal("{\"Authorized\":true,\"IsError\":false,\"Result\":\"echo:pong\"}",
                Text(Call("POST", "endpoint/auth/Echo2", "text/plain", "pong")));
            // The compile alone left no statistics entry; after one call through endpoint/auth the
            // count is exactly 1.
            Assert.Equal(1, Program.MessageEventInstance.MessageStatistics["Echo2"].ExecutionCount);
        }

        [Fact]
        public void OperationErrorAnswers400AndTheListenerGoesOn()
        {
            var response = Call("POST", "action/nonsense/Echo", "text/plain", "");
            // The 400 still carries the CORS header, and the summary request after it shows the
            // listener goes on answering.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
            Assert.Contains("Invalid cmd nonsense passed to script action", Text(response));

            Assert.Equal(HttpStatusCode.OK, Call("GET", "summary").StatusCode);
        }
    }
}
