/*
 * Models a schema extension: its id, description, target types, status, owner and typed
 * properties. A listing page holds many of them. The by-id response adds nothing to the base type,
 * so a single extension reads into the same shape as one in a listing.
 */
using System.Collections.Generic;

namespace AzureADXS.AzureDAOs
{
    public class AzureSchemaExtension
    {
        public string id { get; set; }
        public string description { get; set; }
        public List<string> targetTypes { get; set; }
        public string status { get; set; }
        public string owner { get; set; }
        public List<AzureSchemaExtensionProperty> properties { get; set; }
    }

    public class AzureSchemaExtensionProperty
    {
        public string name { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// One schema extension, as read by id.
    /// </summary>
    public class AzureSchemaExtensionResponse : AzureSchemaExtension
    {
    }

    public class AzureAllSchemaExtensionsResponse : AzureResponsePage<AzureSchemaExtension>
    {
    }
}
