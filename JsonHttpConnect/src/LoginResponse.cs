/*
 * Reply parsed by LoginAsync: the bearer token, the user's phone and a device list; any field the
 * reply lacks stays null.
 */
using Newtonsoft.Json;
using System.Net.Http;

namespace JsonHttpConnect
{
    public class User
    {
        public string phone { get; set; }
    }

    public class LoginResponse

    {
        public string token { get; set; }
        public User user { get; set; }
        public JsonDevice[] devices { get; set; }
    }
}
