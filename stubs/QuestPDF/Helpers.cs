// Stand-in for QuestPDF (not served on NuGet): page sizes and the Material palette colours the generators name.
namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

/// <summary>Colours are hex strings ("#rrggbb"), the same form callers pass literally.</summary>
public static class Colors
{
    public const string Black = "#000000";

    public static class Red
    {
        public const string Medium = "#f44336";
    }

    public static class Grey
    {
        public const string Darken1 = "#757575";
        public const string Lighten3 = "#eeeeee";
    }
}
