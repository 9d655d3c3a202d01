/*
 * Holds an application's id and display name, and a listing page of applications.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureApplication
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class AzureApplicationResponse : AzureResponsePage<AzureApplication>
    {
    }
}
