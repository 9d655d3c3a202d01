/*
 * Holds only an application's id and display name, and a page listing them.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureApplicationIdAndName
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class AzureApplicationIdAndNameResponse : AzureResponsePage<AzureApplicationIdAndName>
    {
    }
}
