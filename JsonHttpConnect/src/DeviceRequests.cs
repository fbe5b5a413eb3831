/*
 * Pair of timestamps bounding a time range, which Json.NET writes under the names from_ts and
 * to_ts.
 */
using System;
using Newtonsoft.Json;
using System.Net.Http;
namespace JsonHttpConnect
{
    public class DeviceRequests

    {
        public DateTime from_ts { get; set; }

        public DateTime to_ts { get; set; }
    }
}
