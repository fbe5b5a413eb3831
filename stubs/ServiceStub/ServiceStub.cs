// Stand-in for the program's web service (https://api.service.example/v1/), which can't be
// reached from here. It serves only the calls that JsonHttpConnect makes, keeping accounts,
// tokens and what the devices post in memory, and prints each call it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStub
{
    public class Account
    {
        public string Phone;
        public string Password;
        public List<JObject> Devices = new List<JObject>();
        /// <summary>What the account posted to devices/status and devices/requests.</summary>
        public List<JObject> Statuses = new List<JObject>();
        public List<JObject> Requests = new List<JObject>();
    }

    public class ServiceStub
    {
        readonly HttpListener listener = new HttpListener();
        readonly string basePath;
        /// <summary>Accounts by phone without its '+'.</summary>
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();

        /// <param name="prefix">Such as http://127.0.0.1:8080/v1/</param>
        /// <param name="accounts">PHONE=PASSWORD each.</param>
        public ServiceStub(string prefix, IEnumerable<string> accounts)
        {
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath;
            foreach (string account in accounts)
            {
                string[] parts = account.Split(new[] { '=' }, 2);
                Accounts[Key(parts[0])] = new Account { Phone = parts[0], Password = parts[1] };
            }
        }

        static string Key(string phone) => phone.TrimStart('+');

        static string NewSecret(int length) => Guid.NewGuid().ToString("N").Substring(0, length);

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Substring(basePath.Length);
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status;
            object reply = null;
            try
            {
                status = Handle(request.HttpMethod + " " + path, body, request.Headers["Authorization"], out reply);
            }
            catch (JsonException)
            {
                status = 400;
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);
            context.Response.StatusCode = status;
            if (reply != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        int Handle(string call, string body, string authorization, out object reply)
        {
            reply = null;
            Account account;
            if (call == "POST auth/register")
            {
                string phone = (string)JObject.Parse(body)["phone"];
                if (String.IsNullOrEmpty(phone))
                    return 400;
                if (Accounts.ContainsKey(Key(phone)))
                    return 409;
                account = new Account { Phone = phone, Password = NewSecret(8) };
                Accounts[Key(phone)] = account;
                Console.WriteLine("SMS to {0}: your password is {1}", phone, account.Password);
                return 200;
            }
            if (call == "POST auth/login")
            {
                JObject login = JObject.Parse(body);
                string phone = (string)login["phone"] ?? "";
                if (!Accounts.TryGetValue(Key(phone), out account) || account.Password != (string)login["password"])
                    return 401;
                string token = NewSecret(32);
                tokens[token] = account;
                if (login["device"] is JObject device)
                {
                    account.Devices.RemoveAll(d => (string)d["deviceId"] == (string)device["deviceId"]);
                    account.Devices.Add(device);
                }
                reply = new { token, user = new { phone = account.Phone }, devices = account.Devices };
                return 200;
            }
            Match clients = Regex.Match(call, "^GET clients/([^/]+)/devices$");
            bool posting = call == "POST devices/status" || call == "POST devices/requests";
            if (!posting && !clients.Success)
                return 404;
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization.Substring(7), out account))
                return 401;
            if (posting)
            {
                JObject posted = JObject.Parse(body);
                (call == "POST devices/status" ? account.Statuses : account.Requests).Add(posted);
                Console.WriteLine("{0} from {1}: {2}", call.Substring(5), account.Phone, posted.ToString(Formatting.None));
                return 200;
            }
            if (!Accounts.TryGetValue(Key(clients.Groups[1].Value), out Account client))
                return 404;
            reply = client.Devices;
            return 200;
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ServiceStub.exe PREFIX [PHONE=PASSWORD ...]");
                return;
            }
            new ServiceStub(args[0], args.Skip(1)).Start();
            Console.WriteLine("Serving {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
