/*
 * Holds a custom security attribute definition's id, name and type, and a page listing such
 * definitions.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureCustomSecurityAttribute
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }

    public class AzureAllCustomSecurityAttributesResponse : AzureResponsePage<AzureCustomSecurityAttribute>
    {
    }
}
