/*
 * Holds the access token and its lifetime in seconds from a token response.
 */
namespace AzureADXS.AzureDAOs
{
    public class OAuthResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
}
