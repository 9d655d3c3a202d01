namespace AzureADXS.AzureDAOs
{
    /// <summary>
    /// The error body of a directory call: { "error": { "code": ..., "message": ... } }.
    /// </summary>
    public class ErrorResponseError
    {
        public ErrorResponseErrorDetail error { get; set; }
    }

    public class ErrorResponseErrorDetail
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
