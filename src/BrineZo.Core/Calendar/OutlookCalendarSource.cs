/*
 * Calendar provider, response status and show-as enumerations, each numbered from 0, so Outlook,
 * None and Free are their defaults.
 */
namespace BrineZo.Core.Calendar;

public enum CalendarProvider
{
    Outlook,
    Link,
    Google,
}

public enum ResponseStatus
{
    None,
    Organizer,
    Accepted,
    TentativelyAccepted,
    Declined,
    NotResponded,
}

public enum ShowAs
{
    Free,
    Tentative,
    Busy,
    OutOfOffice,
    WorkingElsewhere,
    Unknown,
}
