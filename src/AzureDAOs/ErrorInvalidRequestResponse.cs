namespace AzureADXS.AzureDAOs
{
    /// <summary>
    /// The error body of the token endpoint.
    /// </summary>
    public class ErrorInvalidRequestResponse
    {
        public string error { get; set; }
        public string error_description { get; set; }
    }
}
