/*
 * Builds each page icon once, as a static field, by wrapping a few SVG shapes in one shared outer
 * element. That element has a 24-unit viewBox drawn at 18 pixels, no fill, and a round 2-unit
 * stroke in currentColor, so the icon takes the surrounding text colour. It is marked aria-hidden,
 * so screen readers skip it.
 */
namespace GalvoTro.Accounting.MigrationHub.Components;

/// <summary>The pages' icons as inline SVG markup: plain shapes drawn in the text colour.</summary>
public static class Icons
{
    /// <summary>
    /// The body goes into the string as it is, with no escaping, so each field below passes
    /// finished SVG markup.
    /// </summary>
    private static string Svg(string body) =>
        $"<svg class=\"ic\" viewBox=\"0 0 24 24\" width=\"18\" height=\"18\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{body}</svg>";

    public static readonly string Arrow = Svg("<path d=\"M5 12h14M13 6l6 6-6 6\"/>");
    public static readonly string Building = Svg("<rect x=\"5\" y=\"3\" width=\"14\" height=\"18\"/><path d=\"M9 21v-4h6v4\"/>");
    public static readonly string Check = Svg("<path d=\"M5 12l5 5 9-10\"/>");
    public static readonly string Database = Svg("<ellipse cx=\"12\" cy=\"6\" rx=\"7\" ry=\"3\"/><path d=\"M5 6v12c0 1.7 3.1 3 7 3s7-1.3 7-3V6\"/>");
    public static readonly string FileText = Svg("<path d=\"M6 3h9l4 4v14H6z\"/><path d=\"M9 12h7M9 16h7\"/>");
    public static readonly string Layers = Svg("<path d=\"M12 3l9 5-9 5-9-5z\"/><path d=\"M3 13l9 5 9-5\"/>");
    public static readonly string Lock = Svg("<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\"/><path d=\"M8 11V7a4 4 0 0 1 8 0v4\"/>");
    public static readonly string Rocket = Svg("<path d=\"M12 2c4 3 5 8 3 13H9C7 10 8 5 12 2z\"/><path d=\"M9 15l-3 4M15 15l3 4\"/>");
    public static readonly string Search = Svg("<circle cx=\"11\" cy=\"11\" r=\"6\"/><path d=\"M20 20l-4.5-4.5\"/>");
    public static readonly string Shield = Svg("<path d=\"M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z\"/>");
}
