using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>A calendar of the signed-in account, as the wizard lists it for choosing.</summary>
public class GoogleCalendarListItem
{
    public bool IsChecked { get; set; }
    public string? Summary { get; set; }
    public string Id { get; set; } = "";
    public string? Description { get; set; }
    public SolidColorBrush? BackgroundColor { get; set; }
}

public static class Texts
{
    public const string MustSelectAtLeastOneCalendar = "Select at least one calendar.";
}
