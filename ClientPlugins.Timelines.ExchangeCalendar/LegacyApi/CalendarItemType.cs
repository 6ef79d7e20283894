/*
 * Plain data holders that ExchangeCalendarService fills, one per CalendarItem element of a
 * FindItem response.
 */
using System;

namespace Exchange365WS
{
    /// <summary>A calendar item of an EWS FindItem response.</summary>
    public class CalendarItemType
    {
        /// <summary>
        /// Holds only the Id attribute of the item's ItemId element.
        /// </summary>
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Null when the item has no Categories element.
        /// </summary>
        public string[] Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }
}
