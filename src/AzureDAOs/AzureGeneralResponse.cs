using Newtonsoft.Json.Linq;

namespace AzureADXS.AzureDAOs
{
    /// <summary>
    /// A page whose items are kept as read, for a listing of objects of several kinds.
    /// </summary>
    public class AzureGeneralResponse : AzureResponsePage<JToken>
    {
    }
}
