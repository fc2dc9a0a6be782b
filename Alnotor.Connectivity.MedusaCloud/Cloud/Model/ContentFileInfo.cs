/*
 * Describes a content file by its name, hash and date for JSON, written and read under camelCase
 * keys.
 */
using System;
using Newtonsoft.Json;

namespace Alnotor.Connectivity.MedusaCloud.Cloud.Model
{
    public class ContentFileInfo
    {
        [JsonProperty(PropertyName = "fileName")] 
        public string FileName { get; set; }
        [JsonProperty(PropertyName = "hash")] 
        public string Hash { get; set; }
        [JsonProperty(PropertyName = "date")]
        public DateTime Date { get; set; } = DateTime.Now;
        
    }
}
