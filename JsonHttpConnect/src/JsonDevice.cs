/*
 * Describes a device inside a login body; platform is serialized as windows unless a caller sets
 * it otherwise.
 */
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace JsonHttpConnect
{
    public class JsonDevice
    {
        public string deviceId { get; set; }
        public string name { get; set; }
        public string platform { get; set; } = "windows";
    }
}
