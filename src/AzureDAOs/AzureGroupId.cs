/*
 * Holds a group's id and display name, and a page listing them.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureGroupId
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class AzureGroupIdResponse : AzureResponsePage<AzureGroupId>
    {
    }
}
