/*
 * Supplies a stylesheet as a Blazor component, and rendering it writes one <style> element into
 * the page. Every selector includes a class beginning with upl, and every keyframe name begins
 * with upl, so the rules reach only elements that carry those classes. Colours and tints are set
 * once as custom properties on the .upl root and read back with var(). Upl- elements placed
 * outside a .upl container therefore get no value for them. The component takes no parameters and
 * keeps no state, so every render emits the same text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace UploadFlow;

/// <summary>
/// Derives from ComponentBase only to override BuildRenderTree; with no parameters, lifecycle
/// overrides or handlers, its output depends on nothing but the Css constant. A &lt;style&gt;
/// element applies to the whole document wherever it sits, so one instance anywhere on a page
/// styles all upl markup there. A second instance repeats the same rules, and identical rules at
/// identical specificity resolve the same way.
/// </summary>
public class UploadStyles : ComponentBase
{
    /// <summary>
    /// Builds the component's whole output as a single frame with the fixed sequence number 0.
    /// Blazor's diff pairs frames by sequence number, and a markup frame whose text is unchanged
    /// yields no DOM edit. So when this component renders again, the existing &lt;style&gt; node is
    /// left in place rather than rebuilt.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AddMarkupContent inserts the string as raw HTML instead of escaped text, which is what
        // lets the browser parse <style> as an element; AddContent would show the CSS as visible
        // text on the page. The string goes in unchanged, so anything edited into Css becomes live
        // markup.
        builder.AddMarkupContent(0, Css);
    }

    /// <summary>
    /// Raw string literal, so quotes and braces need no escaping; the closing quotes at column zero
    /// mean no indentation is stripped. Modifier classes carry state: is-now, is-done, is-on and
    /// is-cursor mark steps and options, while ok, warn, bad and info pick a colour pair. Table
    /// headers stick inside the scrolling .upl-table-wrap, and the drop zone's file input covers
    /// the whole zone at zero opacity so any click there reaches it. Below 720px the live view and
    /// summary stack in one column and only the current step keeps its label. Reduced motion stops
    /// animation inside .upl but a slowed 2s spinner.
    /// </summary>
    private const string Css = """
<style>
    .upl { --u-brand:#0a7fc4; --u-brand-soft:#e8f5fd; --u-ink:#14263d; --u-muted:#66778d; --u-line:#e2e9f1; --u-card:#fff;
           --u-ok:#12804a; --u-ok-soft:#e4f5ec; --u-warn:#9a6200; --u-warn-soft:#fff2d6; --u-bad:#bf2f3d; --u-bad-soft:#fdeaec;
           color:var(--u-ink); display:grid; gap:14px; font-size:14px; line-height:1.45; }
    .upl *, .upl *::before, .upl *::after { box-sizing:border-box; }
    .upl h3 { margin:0 0 4px; font-size:18px; font-weight:650; color:var(--u-ink); }
    .upl p { margin:0 0 8px; }
    .upl-sub { margin:20px 0 8px; font-size:14px; font-weight:650; color:var(--u-ink); }
    .upl-muted { color:var(--u-muted); }
    .upl-small { font-size:12.5px; }
    .upl-table small { display:block; }
    .upl-bad-text { color:var(--u-bad); }
    .upl-warn-text { color:var(--u-warn); }

    .upl-rail { display:flex; gap:6px; overflow-x:auto; padding:10px; background:var(--u-card); border:1px solid var(--u-line); border-radius:14px; }
    .upl-step { display:flex; align-items:center; gap:8px; flex:1 0 auto; min-width:118px; padding:6px 10px; border:0; border-radius:10px; background:none; color:var(--u-muted); text-align:left; font:inherit; }
    .upl-step b { display:grid; place-items:center; width:26px; height:26px; border-radius:50%; background:#eef2f7; font-size:12px; flex:none; }
    .upl-step span { display:grid; font-weight:600; font-size:12.5px; white-space:nowrap; }
    .upl-step small { font-weight:400; max-width:150px; overflow:hidden; text-overflow:ellipsis; min-height:17px; }
    .upl-step.is-now { background:var(--u-brand-soft); color:var(--u-ink); }
    .upl-step.is-now b { background:var(--u-brand); color:#fff; }
    .upl-step.is-done { color:var(--u-ink); }
    .upl-step.is-done b { background:var(--u-ok-soft); color:var(--u-ok); }
    .upl-step:not(:disabled) { cursor:pointer; }

    .upl-card { background:var(--u-card); border:1px solid var(--u-line); border-radius:14px; padding:22px; min-width:0; box-shadow:0 6px 22px rgba(20,38,61,.05); }
    .upl-head { display:flex; justify-content:space-between; align-items:center; gap:12px; flex-wrap:wrap; }
    .upl-row { display:flex; flex-wrap:wrap; gap:12px; align-items:flex-end; margin:10px 0; }
    .upl-row.tight { margin:0; gap:8px; }
    .upl-row > p { margin:0 0 8px; }
    .upl-actions { display:flex; flex-wrap:wrap; gap:10px; justify-content:flex-end; margin-top:20px; }
    .upl-actions.center { justify-content:center; }
    .upl-cards { display:grid; grid-template-columns:repeat(auto-fill,minmax(220px,1fr)); gap:12px; margin:14px 0; }
    .upl-cards.years { grid-template-columns:repeat(auto-fill,minmax(170px,1fr)); }
    .upl-cards.two { grid-template-columns:repeat(auto-fit,minmax(280px,1fr)); }
    .upl-choice, .upl-dest { display:flex; flex-direction:column; align-items:flex-start; gap:5px; padding:14px 16px; border:1.5px solid var(--u-line); border-radius:12px; background:#fff; color:var(--u-ink); text-align:left; font:inherit; cursor:pointer; transition:border-color .15s, box-shadow .15s, transform .15s; }
    .upl-choice small, .upl-dest > span { color:var(--u-muted); font-size:12.5px; }
    .upl-choice:hover:not(:disabled), .upl-dest:hover:not(:disabled) { border-color:var(--u-brand); box-shadow:0 8px 24px rgba(10,127,196,.14); transform:translateY(-1px); }
    .upl-choice.is-on { border-color:var(--u-brand); background:var(--u-brand-soft); }
    .upl-choice:disabled, .upl-dest:disabled { opacity:.55; cursor:not-allowed; }
    .upl-dest { padding:22px; gap:8px; }
    .upl-dest strong { font-size:17px; }
    .upl-dest-icon { font-size:28px; }
    .upl-dest ul { margin:6px 0 0; padding-left:18px; font-size:12.5px; color:var(--u-muted); }

    .upl-btn { display:inline-flex; align-items:center; gap:6px; padding:9px 18px; border:1.5px solid var(--u-line); border-radius:10px; background:#fff; color:var(--u-ink); font:inherit; font-weight:600; font-size:13.5px; cursor:pointer; text-decoration:none; }
    .upl-btn:hover:not(:disabled) { border-color:var(--u-brand); color:var(--u-brand); }
    .upl-btn.primary { background:var(--u-brand); border-color:var(--u-brand); color:#fff; }
    .upl-btn.primary:hover:not(:disabled) { background:#086aa5; color:#fff; }
    .upl-btn.danger { color:var(--u-bad); }
    .upl-btn.danger:hover:not(:disabled) { border-color:var(--u-bad); color:var(--u-bad); }
    .upl-btn.small { padding:5px 11px; font-size:12.5px; }
    .upl-btn:disabled { opacity:.5; cursor:not-allowed; }
    .upl-link { border:0; background:none; padding:0; color:var(--u-brand); font:inherit; text-decoration:underline; cursor:pointer; }
    .upl-x { border:0; background:none; color:inherit; font-size:14px; cursor:pointer; padding:4px 8px; }
    .upl button:focus-visible, .upl a:focus-visible, .upl input:focus-visible, .upl select:focus-visible, .upl summary:focus-visible { outline:3px solid rgba(10,127,196,.45); outline-offset:2px; }

    .upl-field { display:grid; gap:4px; min-width:200px; margin:0; }
    .upl-field > span { font-size:12.5px; font-weight:600; color:var(--u-muted); }
    .upl-input { width:100%; padding:9px 11px; border:1.5px solid var(--u-line); border-radius:9px; background:#fff; color:var(--u-ink); font:inherit; font-size:13.5px; }
    .upl-input.narrow { width:auto; min-width:170px; }
    .upl-check { display:flex; align-items:center; gap:8px; margin-top:14px; font-size:13.5px; }

    .upl-alert { display:flex; justify-content:space-between; align-items:center; gap:12px; flex-wrap:wrap; padding:11px 15px; border-radius:11px; margin:8px 0; font-size:13.5px; }
    .upl-alert.bad { background:var(--u-bad-soft); color:var(--u-bad); }
    .upl-alert.warn { background:var(--u-warn-soft); color:#6f4700; }
    .upl-alert.info { background:var(--u-brand-soft); color:#075783; }

    .upl-tag { display:inline-block; padding:2px 9px; border-radius:999px; background:#eef2f7; color:var(--u-muted); font-size:11.5px; font-weight:650; white-space:nowrap; }
    .upl-tag.ok { background:var(--u-ok-soft); color:var(--u-ok); }
    .upl-tag.warn { background:var(--u-warn-soft); color:var(--u-warn); }
    .upl-tag.bad { background:var(--u-bad-soft); color:var(--u-bad); }
    .upl-tag.info { background:var(--u-brand-soft); color:var(--u-brand); }
    .upl-chips { display:flex; flex-wrap:wrap; gap:8px; margin-bottom:12px; }
    .upl-chip { padding:4px 12px; border:1px solid var(--u-line); border-radius:999px; font-size:12.5px; }

    .upl-drop { position:relative; display:grid; justify-items:center; gap:6px; margin:12px 0; padding:38px 18px; border:2px dashed #bcd3e6; border-radius:14px; background:#f8fcff; text-align:center; cursor:pointer; }
    .upl-drop:hover, .upl-drop:focus-within { border-color:var(--u-brand); background:var(--u-brand-soft); }
    .upl-drop input { position:absolute; inset:0; width:100%; height:100%; opacity:0; cursor:pointer; }
    .upl-drop-icon { font-size:30px; color:var(--u-brand); }
    .upl-drop small { color:var(--u-muted); }

    .upl-checklist { display:flex; flex-wrap:wrap; gap:8px; margin:12px 0; }
    .upl-need { display:grid; grid-template-columns:auto 1fr; column-gap:8px; align-items:center; padding:7px 13px; border-radius:11px; font-weight:600; font-size:13px; }
    .upl-need b { grid-row:span 2; display:grid; place-items:center; width:20px; height:20px; border-radius:50%; background:#fff; font-size:12px; }
    .upl-need small { font-weight:400; font-size:11.5px; opacity:.85; }
    .upl-need.ok { background:var(--u-ok-soft); color:var(--u-ok); }
    .upl-need.bad { background:var(--u-bad-soft); color:var(--u-bad); }

    .upl-table-wrap { overflow:auto; border:1px solid var(--u-line); border-radius:11px; margin-top:6px; }
    .upl-table-wrap.tall { max-height:360px; }
    .upl-table { width:100%; border-collapse:collapse; font-size:13px; margin:0; }
    .upl-table th { position:sticky; top:0; background:#f4f8fc; text-align:left; padding:9px 12px; font-size:12px; color:var(--u-muted); font-weight:650; border-bottom:1px solid var(--u-line); white-space:nowrap; z-index:1; }
    .upl-table td { padding:8px 12px; border-bottom:1px solid #eef3f8; vertical-align:middle; }
    .upl-table tr:last-child td { border-bottom:0; }
    .upl-table .num { text-align:right; white-space:nowrap; }
    .upl-table.nowrap td { white-space:nowrap; max-width:320px; overflow:hidden; text-overflow:ellipsis; }
    .upl-cleaned { background:var(--u-brand-soft); }
    .upl-map tr.is-unused td { background:#fbfcfe; }
    .upl-map tr.is-changed td { background:#f1f9ff; }
    .upl-pick { display:flex; justify-content:space-between; align-items:center; gap:10px; width:100%; min-width:240px; padding:8px 11px; border:1.5px solid var(--u-line); border-radius:9px; background:#fff; color:var(--u-ink); font:inherit; text-align:left; cursor:pointer; }
    .upl-pick:hover:not(:disabled) { border-color:var(--u-brand); }
    .upl-pick small { display:block; color:var(--u-muted); font-size:11.5px; }
    .upl-req { margin-left:6px; font-style:normal; font-size:10.5px; font-weight:700; color:var(--u-bad); text-transform:uppercase; }
    .upl-suggest { margin-top:6px; border:1px dashed var(--u-brand); border-radius:8px; background:var(--u-brand-soft); color:#075783; padding:4px 10px; font:inherit; font-size:12px; cursor:pointer; }

    .upl-modal { position:fixed; inset:0; z-index:2000; display:grid; place-items:center; padding:16px; background:rgba(15,30,50,.45); }
    .upl-dialog { display:flex; flex-direction:column; gap:10px; width:min(560px,100%); max-height:min(680px,90vh); padding:18px; border-radius:16px; background:#fff; box-shadow:0 24px 70px rgba(15,30,50,.3); }
    .upl-dialog header { display:flex; justify-content:space-between; gap:10px; }
    .upl-options { overflow:auto; display:grid; gap:4px; align-content:start; }
    .upl-option { display:grid; gap:2px; padding:9px 12px; border:1px solid transparent; border-radius:9px; background:#fff; color:var(--u-ink); font:inherit; text-align:left; cursor:pointer; }
    .upl-option small { color:var(--u-muted); font-size:12px; }
    .upl-option:hover, .upl-option.is-cursor { background:var(--u-brand-soft); border-color:#bfe0f5; }
    .upl-option.is-on { border-color:var(--u-brand); }
    .upl-option.none { border:1px dashed var(--u-line); }
    .upl-option .upl-taken { color:var(--u-warn); }
    .upl-group { margin-top:8px; padding:4px 2px; font-size:11px; font-weight:700; letter-spacing:.6px; text-transform:uppercase; color:var(--u-muted); }

    .upl-counts { display:grid; grid-template-columns:repeat(auto-fit,minmax(104px,1fr)); gap:10px; margin:14px 0; }
    .upl-count { display:grid; gap:2px; padding:11px 13px; border:1px solid var(--u-line); border-radius:11px; background:#fff; color:var(--u-ink); text-align:left; font:inherit; }
    button.upl-count { cursor:pointer; }
    .upl-count strong { font-size:21px; font-variant-numeric:tabular-nums; }
    .upl-count span { font-size:11.5px; color:var(--u-muted); }
    .upl-count.ok strong { color:var(--u-ok); } .upl-count.info strong { color:var(--u-brand); }
    .upl-count.warn strong { color:var(--u-warn); } .upl-count.bad strong { color:var(--u-bad); }

    .upl-live-head { display:flex; align-items:center; gap:14px; }
    .upl-live-head p { margin:0; color:var(--u-muted); }
    .upl-live-figure { margin-left:auto; display:grid; justify-items:end; }
    .upl-live-figure strong { font-size:26px; font-variant-numeric:tabular-nums; color:var(--u-brand); }
    .upl-live-figure small { color:var(--u-muted); }
    .upl-pulse { width:13px; height:13px; border-radius:50%; background:var(--u-brand); animation:upl-pulse 1.4s infinite; flex:none; }
    @keyframes upl-pulse { 0% { box-shadow:0 0 0 0 rgba(10,127,196,.5); } 100% { box-shadow:0 0 0 13px rgba(10,127,196,0); } }
    .upl-bar { height:9px; margin:16px 0 6px; border-radius:9px; background:#e8eff6; overflow:hidden; }
    .upl-bar i { display:block; height:100%; border-radius:9px; background:linear-gradient(90deg,#0a7fc4,#2fbdf2); transition:width .4s ease; }
    .upl-bar-wait i { animation:upl-slide 1.3s ease-in-out infinite; }
    @keyframes upl-slide { 0% { transform:translateX(-110%); } 100% { transform:translateX(320%); } }
    .upl-live-body { display:grid; grid-template-columns:minmax(200px,1fr) 2fr; gap:16px; margin-top:12px; }
    .upl-stages { list-style:none; margin:0; padding:0; display:grid; gap:7px; align-content:start; font-size:13px; }
    .upl-stages li { display:flex; gap:9px; }
    .upl-stages li.is-done { color:var(--u-muted); }
    .upl-stages li.is-done span { color:var(--u-ok); }
    .upl-stages li.is-now { font-weight:650; }
    .upl-stages li.is-now span { color:var(--u-brand); }
    .upl-feed { list-style:none; margin:0; padding:8px; height:230px; overflow:auto; border:1px solid var(--u-line); border-radius:11px; background:#fbfdff; font-size:12.5px; }
    .upl-feed li { display:grid; grid-template-columns:9px 64px 1fr; gap:8px; align-items:baseline; padding:3px 4px; animation:upl-in .25s ease; }
    @keyframes upl-in { from { opacity:0; transform:translateY(-4px); } to { opacity:1; transform:none; } }
    .upl-dot { width:8px; height:8px; border-radius:50%; background:var(--u-ok); }
    .upl-feed-fixed .upl-dot, .upl-feed-stage .upl-dot { background:var(--u-brand); }
    .upl-feed-warning .upl-dot { background:#d99100; }
    .upl-feed-error .upl-dot { background:var(--u-bad); }
    .upl-feed-skipped .upl-dot { background:#a8b6c8; }
    .upl-feed-stage { font-weight:650; }
    .upl-feed-row { color:var(--u-muted); font-variant-numeric:tabular-nums; }

    .upl-busy { display:flex; align-items:center; gap:10px; padding:10px 15px; margin:10px 0; border-radius:11px; background:var(--u-brand-soft); color:#075783; font-weight:600; font-size:13.5px; animation:upl-in .2s ease; }
    .upl-busy small { margin-left:auto; font-weight:400; color:var(--u-muted); }
    .upl-spin { width:17px; height:17px; flex:none; border-radius:50%; border:2.5px solid rgba(10,127,196,.25); border-top-color:var(--u-brand); animation:upl-turn .8s linear infinite; }
    @keyframes upl-turn { to { transform:rotate(360deg); } }
    .upl-loading { position:relative; }
    .upl-loading > .upl-table-wrap, .upl-loading > .upl-cards { opacity:.45; pointer-events:none; transition:opacity .2s; }
    .upl-loading-over { position:absolute; inset:0; z-index:3; display:flex; align-items:flex-start; justify-content:center; padding-top:28px; pointer-events:none; }
    .upl-loading-over .upl-busy { margin:0; box-shadow:0 8px 24px rgba(10,127,196,.2); }

    .upl-details { margin-top:16px; }
    .upl-details summary { cursor:pointer; font-weight:650; font-size:13.5px; margin-bottom:8px; }
    .upl-pager { display:flex; justify-content:flex-end; align-items:center; gap:10px; margin-top:8px; }
    .upl-summary { display:grid; gap:0; margin:12px 0; border:1px solid var(--u-line); border-radius:11px; overflow:hidden; }
    .upl-summary div { display:grid; grid-template-columns:170px 1fr; padding:9px 14px; border-bottom:1px solid #eef3f8; }
    .upl-summary div:last-child { border-bottom:0; }
    .upl-summary dt { color:var(--u-muted); font-weight:500; margin:0; }
    .upl-summary dd { margin:0; font-weight:600; }
    .upl-done { text-align:center; padding:36px 22px; }
    .upl-done .upl-table-wrap { text-align:left; margin-top:14px; }
    .upl-done-mark { display:grid; place-items:center; width:58px; height:58px; margin:0 auto 12px; border-radius:50%; background:var(--u-ok-soft); color:var(--u-ok); font-size:28px; animation:upl-in .4s ease; }

    @media (max-width:720px) {
        .upl-card { padding:15px; }
        .upl-live-body { grid-template-columns:1fr; }
        .upl-step { min-width:0; flex:0 0 auto; }
        .upl-step:not(.is-now) span { display:none; }
        .upl-summary div { grid-template-columns:1fr; }
        .upl-field { min-width:100%; }
    }
    @media (prefers-reduced-motion:reduce) { .upl * { animation:none !important; transition:none !important; } .upl .upl-spin { animation:upl-turn 2s linear infinite !important; } }
</style>
""";
}
