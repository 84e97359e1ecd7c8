// Stand-in for QuestPDF (not served on NuGet): the settings, unit and style types the fiscal receipt (CalvoRia.Modules.Fiscalization)
// and payslip (CalvoRia.Modules.Payslips) generators use. Layout and drawing are in Layout.cs (PDFsharp underneath).
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>The licence the caller declares; kept for callers that read it back.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Millimetre }

    /// <summary>A slot in the layout tree that takes exactly one element.</summary>
    public interface IContainer { }

    /// <summary>Text style; unset values are taken from the enclosing default style.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }
        internal bool? IsBold { get; init; }
        internal float? Spacing { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle FontFamily(string family) => this with { Family = family };

        internal TextStyle Over(TextStyle top) => new()
        {
            Size = top.Size ?? Size,
            Color = top.Color ?? Color,
            Family = top.Family ?? Family,
            IsBold = top.IsBold ?? IsBold,
            Spacing = top.Spacing ?? Spacing,
        };
    }
}
