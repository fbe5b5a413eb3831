/*
 * Each test starts a ServiceStub on a free loopback port, puts its prefix in
 * JSONHTTPCONNECT_BASEADDRESS, and only then builds a JsonHttpConnect. The checks then read what
 * the stub recorded on the account: its statuses, requests, devices or password. The base address
 * is a process-wide environment variable and one test redirects Console.Out, so test
 * parallelization is turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using JsonHttpConnect;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test runs JsonHttpConnect against a stand-in of the service of its own, on a free
    /// loopback port that the setting JSONHTTPCONNECT_BASEADDRESS names.
    /// </summary>
    public class JsonHttpConnectTests : IDisposable
    {
        /// <summary>
        /// Not readonly, because Serve replaces it when a test needs other accounts.
        /// </summary>
        ServiceStub.ServiceStub service;
        readonly JsonHttpConnect.JsonHttpConnect connect;

        public JsonHttpConnectTests()
        {
            // The stub keys accounts without '+', which is why Known looks up "70000000000".
            Serve("+70000000000=YOUR_PASSWORD");
            // Serve runs first, so the variable already holds this test's prefix when the client
            // is built.
            connect = new JsonHttpConnect.JsonHttpConnect();
        }

        void Serve(params string[] accounts)
        {
            // Stops the previous stub so that its listener closes; on the first call from the
            // constructor there is none.
            service?.Stop();
            // Port 0 lets the OS pick a free port; the probe is stopped right away so that
            // HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/v1/";
            probe.Stop();
            service = new ServiceStub.ServiceStub(prefix, accounts);
            service.Start();
            Environment.SetEnvironmentVariable("JSONHTTPCONNECT_BASEADDRESS", prefix);
        }

        public void Dispose()
        {
            connect.Dispose();
            service.Stop();
        }

        ServiceStub.Account Known => service.Accounts["70000000000"];

        static JsonLogin Login(string password) => new JsonLogin
        {
            phone = "+70000000000",
            password = password,
            device = new JsonDevice { deviceId = "7", name = "TEST" }
        };

        [Fact]
        public void MainRunPostsOneActiveStatusAndOneRequestCount()
        {
            using (var program = new JsonHttpConnect.JsonHttpConnect())
                program.MainRun();

            // Single also checks that the run posted exactly one status holding exactly one
            // update.
            Assert.Equal("active", (string)Known.Statuses.Single()["updates"].Single()["status"]);
            Assert.Equal(5, (int)Known.Requests.Single()["requests"].Single()["number"]);
            // "1111" is the device that MainRun's own login sends, not the "7" from the Login
            // helper.
            Assert.Equal("1111", (string)Known.Devices.Single()["deviceId"]);

            // A token set before the run is replaced by the one that the run's login gets.
            using (var program = new JsonHttpConnect.JsonHttpConnect())
            {
                program.SetToken("earlier");
                program.MainRun();
            }
            // The second run adds one more of each, so each list grows from 1 to 2.
            Assert.Equal(2, Known.Statuses.Count);
            Assert.Equal(2, Known.Requests.Count);
        }

        [Fact]
        public void MainRunWithAnAccountTheServiceDoesNotKnowThrowsNothingAndPostsNothing()
        {
            // The new stub knows only another phone, so MainRun's login is refused with 401; the
            // test passes only if no exception escapes and nothing is posted.
            Serve("+71111111111=YOUR_PASSWORD");
            using (var program = new JsonHttpConnect.JsonHttpConnect())
                program.MainRun();

            ServiceStub.Account other = service.Accounts["71111111111"];
            Assert.Empty(other.Statuses);
            Assert.Empty(other.Requests);
        }

        [Fact]
        public async Task RegisterCreatesTheAccountAndAKnownPhoneThrows()
        {
            await connect.RegisterAsync(new RegisterResponse { phone = "+72222222222" });
            // The stub creates an 8-character password for a new account.
            Assert.NotEmpty(service.Accounts["72222222222"].Password);

            // The stub answers a known phone with 409, which must surface as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => connect.RegisterAsync(new RegisterResponse { phone = "+70000000000" }));
        }

        [Fact]
        public async Task LoginReturnsTokenUserAndDevicesAndAWrongPasswordThrows()
        {
            LoginResponse response = await connect.LoginAsync(Login("YOUR_PASSWORD"));
            Assert.NotEmpty(response.token);
            Assert.Equal("+70000000000", response.user.phone);
            // The device sent by the Login helper comes back in the device list.
            Assert.Equal("7", response.devices.Single().deviceId);

            await Assert.ThrowsAsync<HttpRequestException>(() => connect.LoginAsync(Login("wrong")));
        }

        [Fact]
        public async Task StatusGoesOutWithTheLatestTokenAndThrowsWithoutOne()
        {
            var status = new JsonUpdatesStatus { updates = new[] { new JsonStatus { updated = DateTime.Now, status = "idle" } } };
            // Without a token the stub answers 401, and the same happens with a token it never
            // issued.
            await Assert.ThrowsAsync<HttpRequestException>(() => connect.SendStatusAsync(status));
            connect.SetToken("expired");
            await Assert.ThrowsAsync<HttpRequestException>(() => connect.SendStatusAsync(status));

            connect.SetToken((await connect.LoginAsync(Login("YOUR_PASSWORD"))).token);
            await connect.SendStatusAsync(status);
            Assert.Equal("idle", (string)Known.Statuses.Single()["updates"].Single()["status"]);
        }

        [Fact]
        public async Task StatisticIsPostedUnderTheAccount()
        {
            connect.SetToken((await connect.LoginAsync(Login("YOUR_PASSWORD"))).token);
            await connect.SendStatisticAsync(new JsonRequests
            {
                timestamp = DateTime.Now,
                requests = new[] { new JsonRequest { app = "a.exe", domain = "example.org", number = 3 } }
            });
            Assert.Equal("example.org", (string)Known.Requests.Single()["requests"].Single()["domain"]);
        }

        [Fact]
        public async Task GetDeviceSwallowsARefusalAndListsWithTheToken()
        {
            // GetDevice raises nothing on a refusal, so the status code is read from the line the
            // stub prints for each call.
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                await connect.GetDevice();
                // With no token, the request for the known phone's devices is refused with 401.
                Assert.Contains("GET /v1/clients/70000000000/devices -> 401", printed.ToString());

                connect.SetToken((await connect.LoginAsync(Login("YOUR_PASSWORD"))).token);
                await connect.GetDevice();
                Assert.Contains("GET /v1/clients/70000000000/devices -> 200", printed.ToString());
            }
            finally
            {
                // Restored in finally so that a failed assertion cannot leave Console.Out
                // redirected for later tests.
                Console.SetOut(console);
            }
        }
    }
}
