/*
 * Request body for RegisterAsync, carrying only a phone number.
 */
using Newtonsoft.Json;
using System.Net.Http;

namespace JsonHttpConnect
{
    public class RegisterResponse

    {
        public string phone { get; set; }
    }
}
