/*
 * Holds a group's id and display name, and a page listing groups.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureGroup
    {
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class AzureGroupResponse : AzureResponsePage<AzureGroup>
    {
    }
}
