/*
 * One timestamped status value, and the updates array wrapping such values that SendStatusAsync
 * posts.
 */
using System;
using Newtonsoft.Json;

namespace JsonHttpConnect
{

   
    public class JsonStatus


    {
        public DateTime updated { get; set; }
        public string status { get; set; }
    }
    public class JsonUpdatesStatus
    {

        public JsonStatus[] updates { get; set; }


    }
}
