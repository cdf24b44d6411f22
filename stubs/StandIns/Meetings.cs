// The meetings the calendar stand-ins (Google, Graph, ICS) serve, each in its provider's form,
// and the control request that adds one: `meeting=<minutes>`, optionally `start=<minutes from
// now>` (0 is now, negative has begun), `title=` and `show=busy|free|tentative|oof`; `clear=true`
// empties the calendar.
namespace StandIns;

public sealed record Meeting(string Id, DateTimeOffset Start, DateTimeOffset End, string Title, string Show = "busy");

public sealed class Meetings
{
    private readonly List<Meeting> _list = [];
    private int _next;

    /// <summary>Starts with one meeting under way (when <paramref name="now"/> is set) and one two hours on.</summary>
    public Meetings(bool now)
    {
        var at = DateTimeOffset.UtcNow;
        at = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerMinute));
        if (now) Add(at.AddMinutes(-10), at.AddMinutes(20), "Stand-up");
        Add(at.AddHours(2), at.AddHours(3), "Planning");
    }

    /// <summary>When the calendar last changed.</summary>
    public DateTimeOffset Changed { get; private set; }

    /// <summary>The meetings overlapping [from, to), in start order; all of them without bounds.</summary>
    public IReadOnlyList<Meeting> Between(DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        lock (_list)
            return _list.Where(m => (from is null || m.End > from) && (to is null || m.Start < to))
                .OrderBy(m => m.Start).ToList();
    }

    /// <summary>Applies a control request; the answer lists the calendar as it now stands.</summary>
    public IResult Control(IQueryCollection query)
    {
        if (query.Flag("clear") == true)
            lock (_list) { _list.Clear(); Changed = DateTimeOffset.UtcNow; }
        if (double.TryParse(query["meeting"], out var minutes) && minutes > 0)
        {
            var start = DateTimeOffset.UtcNow.AddMinutes(double.TryParse(query["start"], out var s) ? s : 0);
            var show = query["show"].ToString() is { Length: > 0 } text ? text : "busy";
            var meeting = Add(start, start.AddMinutes(minutes), query["title"].ToString() is { Length: > 0 } t ? t : "Meeting", show);
            Console.WriteLine($"calendar: {meeting.Title} ({meeting.Show}) {meeting.Start:HH:mm}–{meeting.End:HH:mm} UTC");
        }
        return Results.Json(Between());
    }

    private Meeting Add(DateTimeOffset start, DateTimeOffset end, string title, string show = "busy")
    {
        lock (_list)
        {
            var meeting = new Meeting("m" + ++_next, start, end, title, show);
            _list.Add(meeting);
            Changed = DateTimeOffset.UtcNow;
            return meeting;
        }
    }
}
