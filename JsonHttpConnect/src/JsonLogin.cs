/*
 * Login body; Json.NET writes each property under its exact name, with device as a nested object.
 */
using Newtonsoft.Json;
using System.Net.Http;

namespace JsonHttpConnect
{
    public class JsonLogin

    {
        public string phone { get; set; }
        public string password { get; set; }
        public JsonDevice device { get; set; }
    }
}
