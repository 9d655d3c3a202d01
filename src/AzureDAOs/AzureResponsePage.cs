using System.Collections.Generic;
using Newtonsoft.Json;

namespace AzureADXS.AzureDAOs
{
    /// <summary>
    /// One page of a listing: its items, and the full address of the next page, absent on the
    /// last one.
    /// </summary>
    public class AzureResponsePage<T>
    {
        public List<T> value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string odata_nextLink { get; set; }
    }
}
