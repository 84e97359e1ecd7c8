// Stand-in for Telvonex.Axiom.Scheduling (maker's library, not available): the texts the schedule views show for a
// job's run times and cron expressions, and a job's run state.
using System.Globalization;

namespace Telvonex.Axiom.Scheduling;

public enum JobRunState { Idle, Scheduled, Running, Succeeded, Failed, Paused }

public static class RunTimeText
{
    /// <summary>The time in <paramref name="zone"/>: "14:05" today, "Tue 14:05" within a week, else "12 Mar 14:05".</summary>
    public static string Clock(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(at, zone);
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var format = local.Date == today ? "HH:mm" : Math.Abs((local.Date - today).TotalDays) < 7 ? "ddd HH:mm" : "d MMM HH:mm";
        return local.ToString(format, CultureInfo.InvariantCulture);
    }

    public static string Clock(DateTime at, DateTimeOffset now, TimeZoneInfo zone) =>
        Clock(new DateTimeOffset(DateTime.SpecifyKind(at, at.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : at.Kind)), now, zone);

    /// <summary>"in 5 min", "3 h ago", "now".</summary>
    public static string Relative(DateTimeOffset at, DateTimeOffset now)
    {
        var delta = at - now;
        var span = delta.Duration();
        if (span < TimeSpan.FromMinutes(1)) return "now";
        var text = Duration(span);
        return delta > TimeSpan.Zero ? $"in {text}" : $"{text} ago";
    }

    public static string Relative(DateTime at, DateTimeOffset now) => Relative(new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)), now);

    /// <summary>"45 s", "12 min", "3 h 5 min", "2 d 4 h".</summary>
    public static string Duration(TimeSpan span)
    {
        span = span.Duration();
        if (span < TimeSpan.FromMinutes(1)) return $"{(int)span.TotalSeconds} s";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min";
        if (span < TimeSpan.FromDays(1)) return span.Minutes == 0 ? $"{(int)span.TotalHours} h" : $"{(int)span.TotalHours} h {span.Minutes} min";
        return span.Hours == 0 ? $"{(int)span.TotalDays} d" : $"{(int)span.TotalDays} d {span.Hours} h";
    }
}

public static class ScheduleCron
{
    /// <summary>Plain words for the common five-field cron shapes; anything else is shown as written.</summary>
    public static string Describe(string? cron)
    {
        if (string.IsNullOrWhiteSpace(cron)) return "Not scheduled";
        var f = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5) return cron;
        var (min, hour, dom, mon, dow) = (f[0], f[1], f[2], f[3], f[4]);
        string At() => $"at {int.Parse(hour):00}:{int.Parse(min):00}";
        bool Num(string s) => int.TryParse(s, out _);
        if (min == "*" && hour == "*" && dom == "*" && mon == "*" && dow == "*") return "Every minute";
        if (min.StartsWith("*/") && hour == "*" && dom == "*" && mon == "*" && dow == "*") return $"Every {min[2..]} minutes";
        if (Num(min) && hour == "*" && dom == "*" && mon == "*" && dow == "*") return $"Hourly at :{int.Parse(min):00}";
        if (Num(min) && hour.StartsWith("*/") && dom == "*" && mon == "*" && dow == "*") return $"Every {hour[2..]} hours at :{int.Parse(min):00}";
        if (Num(min) && Num(hour) && dom == "*" && mon == "*" && dow == "*") return $"Daily {At()}";
        if (Num(min) && Num(hour) && dom == "*" && mon == "*" && Num(dow)) return $"Weekly on {(DayOfWeek)(int.Parse(dow) % 7)} {At()}";
        if (Num(min) && Num(hour) && Num(dom) && mon == "*" && dow == "*") return $"Monthly on day {dom} {At()}";
        return cron;
    }
}
