/*
 * Holds an application extension property's id, name and data type, and a page listing such
 * properties.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureApplicationExtProperty
    {
        public string id { get; set; }
        public string name { get; set; }
        public string dataType { get; set; }
    }

    public class AzureApplicationExtProperties : AzureResponsePage<AzureApplicationExtProperty>
    {
    }
}
