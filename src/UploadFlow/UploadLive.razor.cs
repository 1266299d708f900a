/*
 * Renders a live progress card entirely from the State parameter: a title and stage, a headline
 * percentage with elapsed seconds, a progress bar, optional done-of-total text and five outcome
 * tallies, the stage list, a rolling feed, and then any child content. The component keeps no
 * fields of its own, so every figure is reread from State on each render and changes only when the
 * parent re-renders it. Percent feeds the headline figure, the bar width and aria-valuenow, so all
 * three always agree.
 */
using Microsoft.AspNetCore.Components;

namespace UploadFlow;

/// <summary>What a running upload or check shows while it works and once it has finished: a bar, a
/// step list, and a rolling log whose last lines say what the app is doing right now.</summary>
public class UploadLive : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "upl-card upl-live");
        // Polite live region, so screen readers announce updates without interrupting what they
        // are already reading.
        __builder.AddAttribute(2, "aria-live", "polite");
        __builder.OpenElement(3, "header");
        __builder.AddAttribute(4, "class", "upl-live-head");
        __builder.AddMarkupContent(5, "<span class=\"upl-pulse\" aria-hidden=\"true\"></span>\r\n        ");
        __builder.OpenElement(6, "div");
        __builder.OpenElement(7, "h3");
        __builder.AddContent(8, State.Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n            ");
        __builder.OpenElement(10, "p");
        __builder.AddContent(11, State.Stage);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n        ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "upl-live-figure");
        __builder.OpenElement(15, "strong");
        // A Total of zero or below means the size of the work is not known yet, so an ellipsis
        // stands in for a percentage.
        __builder.AddContent(16, State.Total > 0 ? $"{Percent}%" : "…");
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n            ");
        __builder.OpenElement(18, "small");
        // Whole seconds since Started, truncated by the cast, so 9.8 s shows as 9s; the value is
        // taken at render time and only advances when the card is rendered again. DateTime
        // subtraction ignores Kind, so Started has to hold a UTC time or the figure is off by the
        // local offset.
        __builder.AddContent(19, (int)(DateTime.UtcNow - State.Started).TotalSeconds);
        __builder.AddContent(20, "s");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n\r\n    ");
        __builder.OpenElement(22, "div");
        // With no known total the bar gets the extra wait class and a fixed 35% width, while
        // aria-valuenow still reports 0 from Percent.
        __builder.AddAttribute(23, "class", "upl-bar " + (State.Total > 0 ? "" : "upl-bar-wait"));
        __builder.AddAttribute(24, "role", "progressbar");
        __builder.AddAttribute(25, "aria-valuemin", "0");
        __builder.AddAttribute(26, "aria-valuemax", "100");
        __builder.AddAttribute(27, "aria-valuenow", Percent);
        __builder.OpenElement(28, "i");
        __builder.AddAttribute(29, "style", "width:" + (State.Total > 0 ? Percent : 35).ToString() + "%");
        __builder.CloseElement();
        __builder.CloseElement();

        if (State.Total > 0)
        {
            __builder.OpenElement(30, "p");
            __builder.AddAttribute(31, "class", "upl-muted upl-small");
            __builder.AddContent(32, State.Done.ToString("N0"));
            __builder.AddContent(33, " of ");
            __builder.AddContent(34, State.Total.ToString("N0"));
            __builder.CloseElement();
        }

        // The five tallies appear only when ShowCounts is set, in the order Ready, Cleaned, To
        // check, Errors, Left out, each formatted with N0 digit grouping.
        if (State.ShowCounts)
        {
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "upl-counts");
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "upl-count ok");
            __builder.OpenElement(39, "strong");
            __builder.AddContent(40, State.Ok.ToString("N0"));
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "<span>Ready</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\r\n            ");
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "upl-count info");
            __builder.OpenElement(45, "strong");
            __builder.AddContent(46, State.Fixed.ToString("N0"));
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "<span>Cleaned</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\r\n            ");
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "upl-count warn");
            __builder.OpenElement(51, "strong");
            __builder.AddContent(52, State.Warnings.ToString("N0"));
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "<span>To check</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(54, "\r\n            ");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "upl-count bad");
            __builder.OpenElement(57, "strong");
            __builder.AddContent(58, State.Errors.ToString("N0"));
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "<span>Errors</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\r\n            ");
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "upl-count");
            __builder.OpenElement(63, "strong");
            __builder.AddContent(64, State.Skipped.ToString("N0"));
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "<span>Left out</span>");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "upl-live-body");
        __builder.OpenElement(68, "ol");
        __builder.AddAttribute(69, "class", "upl-stages");
        for (var i = 0; i < State.Stages.Count; i++)
        {
            // Only the last stage in the list is marked current; every earlier one gets a tick, so
            // a stage shows as done only once another stage follows it, and even after the run
            // ends the final stage still shows as current.
            var current = i == State.Stages.Count - 1;
            __builder.OpenElement(70, "li");
            __builder.AddAttribute(71, "class", current ? "is-now" : "is-done");
            __builder.OpenElement(72, "span");
            __builder.AddAttribute(73, "aria-hidden", "true");
            __builder.AddContent(74, current ? "●" : "✓");
            __builder.CloseElement();
            __builder.AddContent(75, State.Stages[i]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(76, "\r\n        ");
        __builder.OpenElement(77, "ul");
        __builder.AddAttribute(78, "class", "upl-feed");
        foreach (var item in State.Feed)
        {
            __builder.OpenElement(79, "li");
            // The status is lowercased into a class name, so a status of "Warn" gives
            // upl-feed-warn.
            __builder.AddAttribute(80, "class", "upl-feed-" + item.Status.ToLowerInvariant());
            var feedItem = item;
            // Keying by Sequence lets the diff match surviving lines as the rolling feed drops old
            // items and adds new ones, rather than rewriting each li by position; Blazor throws if
            // two siblings share a key, so Sequence must be unique within the feed.
            __builder.SetKey(feedItem.Sequence);
            __builder.AddMarkupContent(81, "<span class=\"upl-dot\" aria-hidden=\"true\"></span>\r\n                    ");
            __builder.OpenElement(82, "span");
            __builder.AddAttribute(83, "class", "upl-feed-row");
            // A null RowNo still renders the row span, just with no text.
            __builder.AddContent(84, (feedItem.RowNo is int no ? $"Row {no}" : ""));
            __builder.CloseElement();
            __builder.AddMarkupContent(85, "\r\n                    ");
            __builder.OpenElement(86, "span");
            __builder.AddContent(87, feedItem.Text);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The placeholder sits inside the same list, so the feed area keeps its shape before the
        // first update arrives.
        if (State.Feed.Count == 0)
        {
            __builder.AddMarkupContent(88, "<li class=\"upl-muted\">Waiting for the first update…</li>");
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n    ");
        // Child content is placed last, inside the section and after the stage list and feed.
        __builder.AddContent(90, ChildContent);
        __builder.CloseElement();
    }

    [Parameter, EditorRequired] public LiveState State { get; set; } = default!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Multiplies in long before dividing, so a large Done cannot overflow int, and integer
    /// division truncates: 2 of 3 gives 200 / 3 = 66. Done above Total, say 5 of 4, would give 125
    /// and is clamped to 100; a negative Done clamps to 0. A Total of zero or below returns 0
    /// without dividing.
    /// </summary>
    private int Percent => State.Total > 0 ? (int)Math.Clamp(State.Done * 100L / State.Total, 0, 100) : 0;
}
