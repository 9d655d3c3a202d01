/*
 * Holds a user's id, display name and user principal name, and a page listing users.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureUser
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public string userPrincipalName { get; set; }
    }

    public class AzureUserResponse : AzureResponsePage<AzureUser>
    {
    }
}
