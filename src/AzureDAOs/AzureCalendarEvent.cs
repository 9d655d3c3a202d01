using System;

namespace AzureADXS.AzureDAOs
{
    public class AzureCalendarEvent
    {
        public string id { get; set; }
        public string subject { get; set; }
        public AzureCalendarEventOrganizer organizer { get; set; }
        public AzureDateTimeTimeZone start { get; set; }
        public AzureDateTimeTimeZone end { get; set; }
    }

    public class AzureCalendarEventOrganizer
    {
        public AzureEmailAddress emailAddress { get; set; }
    }

    public class AzureEmailAddress
    {
        public string name { get; set; }
        public string address { get; set; }

        public override string ToString()
        {
            return address;
        }
    }

    /// <summary>
    /// A point in time as Graph gives it, in the time zone that the request asks for (UTC when
    /// none is asked).
    /// </summary>
    public class AzureDateTimeTimeZone
    {
        public DateTime dateTime { get; set; }
    }

    public class AzureCalendarEventResponse : AzureResponsePage<AzureCalendarEvent>
    {
    }
}
