/*
 * JsonRequest holds one app, domain and count entry; JsonRequests wraps a timestamp and an array
 * of them as the body SendStatisticAsync posts.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace JsonHttpConnect
{
    public class JsonRequest
    {
        public string app { get; set; }
        public string domain { get; set; }
        public int number { get; set; }
    }
	 public class JsonRequests
    {
        public DateTime timestamp { get; set; }
        public JsonRequest[] requests {get; set; }
    }
}
