/*
 * Holds a room's id, display name and mail address, and a page listing rooms.
 */
namespace AzureADXS.AzureDAOs
{
    public class AzureRoom
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public string emailAddress { get; set; }
    }

    public class AzureRoomResponse : AzureResponsePage<AzureRoom>
    {
    }
}
