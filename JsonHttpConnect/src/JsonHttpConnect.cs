/*
 * Wraps one HttpClient that posts JSON bodies to a service and reads JSON replies. The constructor
 * fixes the base address and the Accept header. LoginAsync returns a LoginResponse whose token
 * SetToken installs as a Bearer header, and the later status, statistics and device-list calls
 * carry that header. Each request URL is the base address text plus a relative path. A non-success
 * status throws through EnsureSuccessStatusCode, except in RunAsync, GetDevice and RunAsync2,
 * which catch and drop all exceptions. MainRun drives login, status and statistics in order with
 * fixed sample data, and Dispose releases the shared client.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JsonHttpConnect
{
    public class JsonHttpConnect: IDisposable
    {
        /// <summary>
        /// The single client every method sends through; its base address, Accept and Authorization
        /// headers apply to all requests.
        /// </summary>
        HttpClient client = new HttpClient();

        /// <summary>
        /// The service's address: the setting JSONHTTPCONNECT_BASEADDRESS, else the real service.
        /// </summary>
        static string BaseAddress => Environment.GetEnvironmentVariable("JSONHTTPCONNECT_BASEADDRESS") ?? "https://api.service.example/v1/";

        /// <summary>
        /// Reads the base address once per instance; a variable value that is not an absolute URI
        /// makes new Uri throw here.
        /// </summary>
        public JsonHttpConnect()
        {
            client.BaseAddress = new Uri(BaseAddress);
            // Clearing first leaves exactly one Accept value, application/json.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Sets the header, in place of any earlier token, on every later request from this client.
        /// Call it with LoginResponse.token before the device calls.
        /// </summary>
        public void SetToken(string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public async Task<LoginResponse> LoginAsync(JsonLogin login)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (client.BaseAddress?.ToString()) + "auth/login");
            using (var content = new StringContent(JsonConvert.SerializeObject(login), Encoding.UTF8, "application/json"))
            {
                request.Content = content;
                // ConfigureAwait(false) lets the rest of the method resume on a pool thread
                // instead of the caller's context.
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                // A non-2xx reply throws HttpRequestException before the body is read.
                response.EnsureSuccessStatusCode();
                // ReadAsAsync parses the JSON body into LoginResponse; fields missing from the
                // reply stay null.
                return await response.Content.ReadAsAsync<LoginResponse>().ConfigureAwait(false);

            }
        }

        public async Task RegisterAsync(RegisterResponse register)
        {
            // The body is the serialized RegisterResponse, and a lang query parameter is added to
            // the path.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (client.BaseAddress?.ToString()) + "auth/register?lang=ru");
            using (var content = new StringContent(JsonConvert.SerializeObject(register), Encoding.UTF8, "application/json"))
            {
                request.Content = content;

                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                // Only the status code is checked; the reply body is never read.
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task SendStatusAsync(JsonUpdatesStatus status)
        {
			// Posts the updates wrapper; the request carries whatever Authorization header
			// SetToken last set.
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (client.BaseAddress?.ToString()) + "devices/status");
			using (var content = new StringContent(JsonConvert.SerializeObject(status), Encoding.UTF8, "application/json"))
			{
				request.Content = content;

				HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
			}
		}

		public async Task SendStatisticAsync(JsonRequests stats)
		{
			// Posts the timestamped request list the same way as SendStatusAsync, to
			// devices/requests.
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (client.BaseAddress?.ToString()) + "devices/requests");
			using (var content = new StringContent(JsonConvert.SerializeObject(stats), Encoding.UTF8, "application/json"))
			{
				request.Content = content;

				HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
			}
		}
		public void MainRun()
        {
            // Blocks the calling thread until the whole sequence ends; RunAsync catches its own
            // exceptions inside the try, so MainRun returns normally even when login fails.
            RunAsync().GetAwaiter().GetResult();
        }
        void IDisposable.Dispose()
        {
            // Forwards to the public Dispose, so a using block and a direct call release the
            // client the same way.
            Dispose();

        }
        public void Dispose()
        {
            client.Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposes the client whatever the flag's value.
            client.Dispose();
        }

        private async Task RunAsync()
        {
            // HttpClient refuses a BaseAddress change after its first request, and these lines sit
            // outside the try, so MainRun must be the first call on a fresh instance or the
            // exception escapes.
            client.BaseAddress = new Uri(BaseAddress);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The first failure in login or either post ends the run silently and skips the later
            // steps.
            try
            {
                JsonLogin login = new JsonLogin
                {
                    phone = "+70000000000",
                    password = "YOUR_PASSWORD",
                    device = new JsonDevice
                    {
                        deviceId = "1111",
                        name = "DEVICE-01",
                        platform = "windows"
                    }
                };

                LoginResponse response = await LoginAsync(login);
                string token = response.token;
                // Sets the token so both posts below are sent with the Bearer header.
                SetToken(token);

                // DateTime.Now is local time, so Json.NET writes it with the local offset.
                JsonStatus status = new JsonStatus() { updated = DateTime.Now, status = "active" };
                JsonUpdatesStatus statArray = new JsonUpdatesStatus();
                statArray.updates = new JsonStatus[1];
                // Fills the one-element array at index 0, the same as updates[0] = status.
                statArray.updates.SetValue(status, 0);
                // Waits synchronously, so the status post finishes before the statistics post
                // starts.
                SendStatusAsync(statArray).GetAwaiter().GetResult();

                // One sample entry pairing an application path and a domain with a count of 5.
                JsonRequest request = new JsonRequest() { app = @"C:\aa\bb\iexplorer.exe", domain = "192.168.0.100", number = 5 };
                JsonRequests stats = new JsonRequests();
                stats.timestamp = DateTime.Now;
                stats.requests = new JsonRequest[1];
                stats.requests.SetValue(request, 0);
                SendStatisticAsync(stats).GetAwaiter().GetResult();
            }

            catch (Exception)
            {
            }
        }

       
        /// <summary>
        /// Sends a GET for a fixed client's device list with the current headers and checks the
        /// status; the reply is discarded and every exception is swallowed, so the task completes
        /// without faulting.
        /// </summary>
        public async Task GetDevice()
        {
            DeviceRequests devreq = new DeviceRequests();
            devreq.from_ts = DateTime.Now;
            devreq.to_ts = DateTime.Now;

            try
            {

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, (client.BaseAddress?.ToString()) + "clients/70000000000/devices");

                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
               
            }

            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Points the client at a fixed address and sets a fixed token before fetching the device
        /// list; it meets the same first-request limit on BaseAddress as RunAsync.
        /// </summary>
        private async Task RunAsync2()
        {
            client.BaseAddress = new Uri("http://203.0.113.10:8080/");
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            try
            {
                string token = "YOUR_API_TOKEN";
                SetToken(token);

                await GetDevice();
            }

            catch (Exception)
            {
            }
        }
    }
}
