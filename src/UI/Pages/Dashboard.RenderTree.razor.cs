/*
 * Builds the whole dashboard markup on every render through Blazor's RenderTreeBuilder: a base
 * stylesheet carrying the UI zoom, an optional theme stylesheet, the top bar, two child modal
 * components that are always rendered, the station switcher, the flag-driven modals and add-card
 * panel, and the card grid last. What appears is chosen by page fields, profile settings and
 * service state read at render time. Click handlers mostly flip those fields or call page methods.
 * Each handler is created with the page as receiver, so Blazor re-renders the page after it runs
 * without an explicit StateHasChanged call.
 */
using Elnotia.Configuration;
using Elnotia.Plugins;
using Elnotia.Server;
using Elnotia.Audio;
using Elnotia.UI.Components;
using H.NotifyIcon;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Timers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Elnotia.UI.Pages
{
    public partial class Dashboard : ComponentBase, IDisposable
    {
        /// <summary>
        /// The first argument of every builder call is a sequence number that Blazor's diff uses to
        /// match frames between renders. The numbers are fixed per position in the code and rise
        /// through the method. Frames inside loops reuse the same numbers on every pass, with
        /// SetKey added where element identity has to survive reordering. Every OpenElement or
        /// OpenComponent must meet its CloseElement or CloseComponent in exact nesting order. A
        /// missing or extra close would move every later frame under the wrong parent.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Base console styles with UI scaling and station switcher bar -----------------------------
            __builder.OpenElement(0, "style");
            __builder.AddMarkupContent(1, "\n    :root {\n        zoom: ");
            // The stored percentage becomes a CSS zoom factor: 125 gives 1.25 and 90 gives 0.9.
            // Zero or a negative value falls back to 1, so an unset or invalid profile value
            // renders at normal size instead of zooming the page down to nothing.
            double uiScale = ProfileManager.CurrentProfile.UiScalePercentage > 0 ? ProfileManager.CurrentProfile.UiScalePercentage / 100d : 1d;
            // Invariant culture forces a period as the decimal separator. Under a culture that
            // writes 1,25 the zoom declaration would be invalid CSS and the browser would drop it,
            // leaving the page unscaled.
            __builder.AddContent(2, uiScale.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The zoom rule is split across three frames: fixed markup before the number, the
            // number as a text frame, and fixed markup after it. Between renders only the middle
            // text frame can differ. The remainder of this markup is a static stylesheet for the
            // station switcher pills, live dots and add button.
            __builder.AddMarkupContent(3, @";
    }

    .station-switcher-bar {
        display: flex;
        justify-content: space-between;
        align-items: center;
        background: var(--topbar-bg, #0d1017);
        border-bottom: 1px solid var(--topbar-border, #1c2230);
        padding: 6px 16px;
        gap: 12px;
        overflow-x: auto;
    }
    .station-switcher-pills {
        display: flex;
        align-items: center;
        gap: 8px;
        flex-wrap: wrap;
    }
    .station-tab-pill {
        display: inline-flex;
        align-items: center;
        gap: 8px;
        background: var(--pill-bg, #141923);
        border: 1px solid var(--pill-border, #232c3d);
        border-radius: 8px;
        padding: 4px 10px;
        cursor: pointer;
        transition: all 0.2s ease;
        user-select: none;
    }
    .station-tab-pill:hover {
        background: #19202d;
        border-color: #323e54;
    }
    .station-tab-pill.active {
        background: rgba(0, 210, 255, 0.08);
        border-color: #00d2ff;
        box-shadow: 0 0 12px rgba(0, 210, 255, 0.2);
    }
    .station-tab-dot {
        width: 8px;
        height: 8px;
        border-radius: 50%;
    }
    .station-tab-dot.live {
        background: #10b981;
        box-shadow: 0 0 8px #10b981;
        animation: pulseLiveDot 2s infinite;
    }
    .station-tab-dot.offline {
        background: #64748b;
    }
    .station-tab-name {
        font-size: 12px;
        font-weight: 700;
        color: var(--text-main, #f1f5f9);
    }
    .station-tab-mount {
        font-size: 10px;
        font-family: 'JetBrains Mono', monospace;
        color: var(--text-muted, #94a3b8);
        background: rgba(0, 0, 0, 0.35);
        padding: 1px 5px;
        border-radius: 4px;
    }
    .station-tab-onair-btn {
        font-size: 9px;
        font-weight: 800;
        letter-spacing: 0.5px;
        border: none;
        border-radius: 4px;
        padding: 2px 7px;
        cursor: pointer;
        transition: all 0.15s ease;
    }
    .station-tab-onair-btn.onair {
        background: #ef4444;
        color: #ffffff;
        box-shadow: 0 0 8px rgba(239, 68, 68, 0.6);
    }
    .station-tab-onair-btn.offline {
        background: #1e2638;
        color: #94a3b8;
    }
    .station-tab-onair-btn.offline:hover {
        background: #10b981;
        color: #ffffff;
    }
    .station-add-btn {
        background: rgba(255, 255, 255, 0.04);
        border: 1px dashed #2d3748;
        color: #94a3b8;
        font-size: 11px;
        font-weight: 600;
        border-radius: 8px;
        padding: 5px 12px;
        cursor: pointer;
        transition: all 0.2s ease;
    }
    .station-add-btn:hover {
        background: rgba(0, 210, 255, 0.1);
        border-color: #00d2ff;
        color: #00d2ff;
    }
    @keyframes pulseLiveDot {
        0%, 100% { transform: scale(1); opacity: 1; }
        50% { transform: scale(1.2); opacity: 0.7; }
    }
");
            // The base style element closes before any theme output, so theme rules always land in
            // a second, later style element and win ties in the cascade.
            __builder.CloseElement();

            // Inject theme CSS variables when console theme sync is enabled ------
            if (ProfileManager.CurrentProfile.SyncConsoleThemeWithWeb)
            {
                // Theme sync reuses the web theme named in the profile. When GetTheme returns
                // null, no second style element is written at all, and the page keeps only the
                // base styles and their var() fallbacks.
                var theme = ThemeService.GetTheme(ProfileManager.CurrentProfile.WebTheme);
                if (theme != null)
                {
                    // The profile's accent color is passed in along with the theme, so the
                    // variable set returned here can vary with the accent. Each key-value pair
                    // becomes one declaration in the :root block below.
                    var cssVars = theme.GetConsoleCssVariables(ProfileManager.CurrentProfile.AccentColor);
                    // This second style element comes after the base one in document order.
                    // Equal-specificity rules here therefore override the base rules, and the
                    // !important markers make them win over ordinary declarations as well.
                    __builder.OpenElement(4, "style");
                    __builder.AddMarkupContent(5, "\n            :root {\n");
                    // Each pair is written as "key: value !important;". For example, a pair whose
                    // key is --topbar-bg yields one such line and replaces the fallback used in
                    // the base station bar rule. Every pass reuses sequence number 6, because the
                    // lines are plain text frames inside one unkeyed element.
                    foreach (var kvp in cssVars)
                    {
                        __builder.AddContent(6, kvp.Key + ": " + kvp.Value + " !important;\n");
                    }
                    __builder.AddMarkupContent(7, "            }\n\n");

                    // Only themes flagged IsLight get the long block below. It is appended inside
                    // the same style element right after the :root block. Dark themes receive just
                    // the variables, because much of the markup further down hard-codes dark
                    // inline colors that only the light block remaps.
                    if (theme.IsLight)
                    {
                        // These rules match inline style text with attribute substring selectors
                        // and carry !important, because an inline style otherwise beats any
                        // stylesheet rule. The match is literal: a color is caught only when the
                        // inline style spells it exactly as listed, including the space after the
                        // colon. That is why some values appear both with and without spaces. A
                        // prefix such as "background: #000" also matches any longer value that
                        // begins with those characters.
                        __builder.AddMarkupContent(8, @"
                /* Elnotia Light Theme - Complete Cohesive Overrides */
                body {
                    background-color: var(--bg-main, #f1f3f7) !important;
                    color: var(--text-main, #0f172a) !important;
                }

                .elnotia-topbar {
                    background: #ffffff !important;
                    border-bottom: 1px solid #e2e8f0 !important;
                    box-shadow: 0 1px 3px rgba(0, 0, 0, 0.04) !important;
                }
                .elnotia-topbar span, .elnotia-topbar div {
                    color: #0f172a;
                }
                .elnotia-topbar .elnotia-menu-btn {
                    color: #475569 !important;
                }
                .elnotia-topbar .elnotia-menu-btn:hover {
                    background: #f1f5f9 !important;
                    color: #0f172a !important;
                }

                /* All Secondary & Outline Buttons Everywhere */
                .elnotia-btn-secondary {
                    background: #f1f5f9 !important;
                    border: 1px solid #cbd5e1 !important;
                    color: #1e293b !important;
                    font-weight: 600 !important;
                    box-shadow: 0 1px 2px rgba(0, 0, 0, 0.04) !important;
                }
                .elnotia-btn-secondary:hover {
                    background: #e2e8f0 !important;
                    border-color: #94a3b8 !important;
                    color: #0f172a !important;
                }

                .elnotia-dots-btn, .elnotia-collapse-btn {
                    color: #64748b !important;
                }
                .elnotia-dots-btn:hover, .elnotia-collapse-btn:hover {
                    background: #f1f5f9 !important;
                    color: #0f172a !important;
                }

                /* Add Card dashed buttons */
                button.elnotia-no-drag {
                    background: rgba(255, 255, 255, 0.6) !important;
                    border: 1px dashed #cbd5e1 !important;
                    color: #64748b !important;
                }
                button.elnotia-no-drag:hover {
                    background: #f0f9ff !important;
                    border-color: #0284c7 !important;
                    color: #0284c7 !important;
                }

                /* Cards and Plugin Cards */
                .elnotia-card {
                    background: #ffffff !important;
                    border: 1px solid #e2e8f0 !important;
                    box-shadow: 0 1px 3px rgba(0, 0, 0, 0.05), 0 1px 2px rgba(0, 0, 0, 0.03) !important;
                }
                .elnotia-card:hover {
                    border-color: #cbd5e1 !important;
                }
                .elnotia-card-title {
                    color: #0f172a !important;
                    font-weight: 700 !important;
                }
                .elnotia-card-title svg {
                    stroke: #0f172a !important;
                }
                .elnotia-card-header svg {
                    stroke: #0f172a !important;
                }

                /* Station Switcher Bar */
                .station-switcher-bar {
                    background: #f8fafc !important;
                    border-bottom: 1px solid #e2e8f0 !important;
                }
                .station-tab-pill {
                    background: #ffffff !important;
                    border-color: #cbd5e1 !important;
                    color: #0f172a !important;
                }
                .station-tab-pill:hover {
                    background: #f1f5f9 !important;
                    border-color: #94a3b8 !important;
                }
                .station-tab-pill.active {
                    background: #e0f2fe !important;
                    border-color: #0284c7 !important;
                    box-shadow: 0 0 10px rgba(2, 132, 199, 0.2) !important;
                }
                .station-tab-name {
                    color: #0f172a !important;
                }
                .station-tab-mount {
                    background: #e2e8f0 !important;
                    color: #334155 !important;
                }
                .station-tab-onair-btn.offline {
                    background: #e2e8f0 !important;
                    color: #475569 !important;
                }
                .station-add-btn {
                    background: #ffffff !important;
                    border: 1px dashed #cbd5e1 !important;
                    color: #475569 !important;
                }
                .station-add-btn:hover {
                    background: #e0f2fe !important;
                    border-color: #0284c7 !important;
                    color: #0284c7 !important;
                }

                /* Override All Hardcoded Dark Box Containers to Soft Crisp Light */
                div[style*=""background: #000""],
                div[style*=""background: #05070a""],
                div[style*=""background: #07090e""],
                div[style*=""background: #080a10""],
                div[style*=""background: #080b10""],
                div[style*=""background: #080b11""],
                div[style*=""background: #090c12""],
                div[style*=""background: #090c13""],
                div[style*=""background: #0a0c10""],
                div[style*=""background: #0a0d14""],
                div[style*=""background: #0c0e12""],
                div[style*=""background: #0c0f16""],
                div[style*=""background: #0c1017""],
                div[style*=""background: #0d0f15""],
                div[style*=""background: #0d1017""],
                div[style*=""background: #0d1117""],
                div[style*=""background: #0d121c""],
                div[style*=""background: #0e1117""],
                div[style*=""background: #0e1118""],
                div[style*=""background: #0f1115""],
                div[style*=""background: #0f121a""],
                div[style*=""background: #0f172a""],
                div[style*=""background: #101217""],
                div[style*=""background: #10131b""],
                div[style*=""background: #10141e""],
                div[style*=""background: #11141c""],
                div[style*=""background: #12141a""],
                div[style*=""background: #121620""],
                div[style*=""background: #131127""],
                div[style*=""background: #14171d""],
                div[style*=""background: #14171e""],
                div[style*=""background: #14171f""],
                div[style*=""background: #141720""],
                div[style*=""background: #141824""],
                div[style*=""background: #141923""],
                div[style*=""background: #141924""],
                div[style*=""background: #151922""],
                div[style*=""background: #161922""],
                div[style*=""background: #18181b""],
                div[style*=""background: #19202d""],
                div[style*=""background: #1a1c22""],
                div[style*=""background: #1a1e28""],
                div[style*=""background: #1a2234""],
                div[style*=""background: #1e2638""],
                div[style*=""background: #1f2229""],
                div[style*=""background: #1f232c""],
                div[style*=""background: #232731""],
                div[style*=""background: #252830""],
                div[style*=""background: #252a35""],
                div[style*=""background-color: #000""],
                div[style*=""background-color: #07090e""],
                div[style*=""background-color: #0d1117""],
                div[style*=""background-color: #0f121a""],
                div[style*=""background-color: #101217""],
                div[style*=""background-color: #12141a""],
                div[style*=""background-color: #121620""],
                div[style*=""background-color: #14171d""],
                div[style*=""background-color: #14171e""],
                div[style*=""background-color: #14171f""],
                div[style*=""background-color: #141824""],
                div[style*=""background-color: #141923""],
                div[style*=""background-color: #161922""] {
                    background: #f8fafc !important;
                    border-color: #e2e8f0 !important;
                }

                div[style*=""background: #1a1d26""] {
                    background: #f1f5f9 !important;
                    border-color: #cbd5e1 !important;
                }

                /* Modals, Popups, Dialogs & Overlays */
                .elnotia-modal-backdrop,
                div[style*=""position: fixed; inset: 0""],
                div[style*=""position: fixed; top: 0""] {
                    background: rgba(15, 23, 42, 0.45) !important;
                    backdrop-filter: blur(6px) !important;
                }

                .elnotia-modal,
                div[style*=""background: #181b22""],
                div[style*=""background-color: #181b22""] {
                    background: #ffffff !important;
                    border: 1px solid #cbd5e1 !important;
                    color: #0f172a !important;
                    box-shadow: 0 24px 60px rgba(0, 0, 0, 0.15) !important;
                }

                /* Modal Headers, Subtitles & Close Buttons */
                .elnotia-modal h3, .elnotia-modal h4, .elnotia-modal label,
                div[style*=""background: #181b22""] h3, div[style*=""background: #181b22""] h4 {
                    color: #0f172a !important;
                }
                .elnotia-modal p, div[style*=""background: #181b22""] p {
                    color: #475569 !important;
                }

                /* Modal Tabs & Active Scale Pill Buttons */
                button[style*=""background: #272b34""],
                button[style*=""background:#272b34""] {
                    background: #e0f2fe !important;
                    color: #0284c7 !important;
                    border: 1px solid #0284c7 !important;
                    font-weight: 700 !important;
                }

                /* Modal Borders & Section Dividers */
                div[style*=""border-bottom: 1px solid #232731""],
                div[style*=""border-bottom: 1px solid #2d323e""],
                div[style*=""border-top: 1px solid #232731""],
                div[style*=""border-top: 1px solid #2d323e""],
                div[style*=""border-top: 1px dashed #282f3e""],
                div[style*=""border-top: 1px dashed #232731""] {
                    border-color: #e2e8f0 !important;
                }

                /* Popups, Inner Boxes & Console Logs */
                div[style*=""background: #0c0e14""],
                div[style*=""background: #0c0e12""] {
                    background: #f8fafc !important;
                    border-color: #e2e8f0 !important;
                    color: #0f172a !important;
                }
                div[style*=""background: rgba(0,0,0,0.3)""],
                div[style*=""background: rgba(0, 0, 0, 0.3)""],
                div[style*=""background: rgba(0,0,0,0.4)""],
                div[style*=""background: rgba(0, 0, 0, 0.4)""] {
                    background: #f8fafc !important;
                    border-color: #e2e8f0 !important;
                }

                /* Customize Cards Panel & Layout Pill Buttons */
                button[style*=""background: #252830""] {
                    background: #f1f5f9 !important;
                    border: 1px solid #cbd5e1 !important;
                    color: #0284c7 !important;
                    font-weight: 600 !important;
                }
                button[style*=""background: rgba(139, 92, 246, 0.12)""] {
                    background: #f5f3ff !important;
                    border: 1px solid #c4b5fd !important;
                    color: #7c3aed !important;
                    font-weight: 600 !important;
                }

                /* Popups: Emoji Picker, Assign Nickname, Chat Banned Managers */
                div[style*=""background: #151922""][style*=""border: 1px solid #38bdf8""],
                div[style*=""background: #14171f""] {
                    background: #ffffff !important;
                    border: 1px solid #cbd5e1 !important;
                    box-shadow: 0 10px 30px rgba(0,0,0,0.12) !important;
                    color: #0f172a !important;
                }

                /* Dark Badges & Inline Tags to Slate Light Badges */
                span[style*=""background: #252a35""],
                span[style*=""background: #0e1117""],
                span[style*=""background: #0d1117""],
                span[style*=""background: #12141a""],
                span[style*=""background: #14171e""],
                span[style*=""background: #141923""],
                span[style*=""background: #161922""],
                span[style*=""background: #1a1d26""],
                span[style*=""background: #181b22""] {
                    background: #e2e8f0 !important;
                    color: #334155 !important;
                    border-color: #cbd5e1 !important;
                }

                /* Text Colors - Complete Coverage for Headers, Labels & Elements */
                label[style*=""color: #fff""],
                label[style*=""color: #ffffff""],
                h1[style*=""color: #fff""],
                h1[style*=""color: #ffffff""],
                h2[style*=""color: #fff""],
                h2[style*=""color: #ffffff""],
                h3[style*=""color: #fff""],
                h3[style*=""color: #ffffff""],
                h4[style*=""color: #fff""],
                h4[style*=""color: #ffffff""],
                h5[style*=""color: #fff""],
                h5[style*=""color: #ffffff""],
                span[style*=""color: #ccc""],
                span[style*=""color: #cccccc""],
                div[style*=""color: #fff""],
                span[style*=""color: #fff""],
                strong[style*=""color: #fff""],
                p[style*=""color: #fff""],
                div[style*=""color: #ffffff""],
                span[style*=""color: #ffffff""],
                strong[style*=""color: #ffffff""],
                p[style*=""color: #ffffff""],
                div[style*=""color: #f1f5f9""],
                span[style*=""color: #f1f5f9""],
                strong[style*=""color: #f1f5f9""],
                div[style*=""color: #f8fafc""],
                span[style*=""color: #f8fafc""],
                strong[style*=""color: #f8fafc""],
                div[style*=""color: #cbd5e1""],
                span[style*=""color: #cbd5e1""],
                strong[style*=""color: #cbd5e1""],
                div[style*=""color: #e2e8f0""],
                span[style*=""color: #e2e8f0""],
                strong[style*=""color: #e2e8f0""],
                div[style*=""color: #e4e7ee""],
                span[style*=""color: #e4e7ee""],
                a[style*=""color: #e2e8f0""] {
                    color: #0f172a !important;
                }

                div[style*=""color: #64748b""],
                span[style*=""color: #64748b""],
                p[style*=""color: #64748b""],
                div[style*=""color: #727988""],
                span[style*=""color: #727988""],
                p[style*=""color: #727988""],
                div[style*=""color: #8b92a2""],
                span[style*=""color: #8b92a2""],
                p[style*=""color: #8b92a2""],
                span[style*=""color: #8e95a5""],
                span[style*=""color: #94a3b8""],
                div[style*=""color: #94a3b8""],
                p[style*=""color: #94a3b8""],
                label[style*=""color: #94a3b8""],
                div[style*=""color: #71717a""],
                span[style*=""color: #71717a""] {
                    color: #475569 !important;
                }

                /* Inputs, Selects & Form Controls */
                .elnotia-input, .elnotia-select {
                    background-color: #ffffff !important;
                    background: #ffffff !important;
                    border: 1px solid #cbd5e1 !important;
                    color: #0f172a !important;
                }
                .elnotia-input:focus, .elnotia-select:focus {
                    border-color: #0284c7 !important;
                    box-shadow: 0 0 0 2px rgba(2, 132, 199, 0.15) !important;
                }
                .elnotia-input::placeholder {
                    color: #94a3b8 !important;
                }
                .elnotia-select option {
                    background: #ffffff !important;
                    color: #0f172a !important;
                }
                input[type=""number""].elnotia-input {
                    background-color: #ffffff !important;
                    color: #0f172a !important;
                }

                code {
                    background: #e2e8f0 !important;
                    color: #0f172a !important;
                    border-radius: 4px !important;
                    padding: 1px 4px !important;
                }

                /* Tables in Cards */
                table tr[style*=""background: #141824""],
                table tr[style*=""background: #14171e""],
                table tr[style*=""background: #0d1117""] {
                    background: #f1f5f9 !important;
                    color: #475569 !important;
                    border-color: #e2e8f0 !important;
                }
                table tr[style*=""border-bottom: 1px solid #131722""],
                table tr[style*=""border-bottom: 1px solid #1f2637""] {
                    border-color: #e2e8f0 !important;
                }
                table th {
                    color: #475569 !important;
                }
                table td {
                    color: #1e293b !important;
                }
                table td[style*=""color: #fff""] {
                    color: #0f172a !important;
                }

                /* Master VU Meter Box & Dials */
                .vu-meter-box {
                    background: #f8fafc !important;
                    border: 1px solid #e2e8f0 !important;
                    box-shadow: inset 0 1px 4px rgba(0, 0, 0, 0.04) !important;
                }
                .vu-arc-scale text {
                    fill: #475569 !important;
                }
                .vu-arc-scale text[fill=""#505666""] {
                    fill: #1e293b !important;
                }
                .vu-arc-scale path[stroke=""#2a2e38""] {
                    stroke: #cbd5e1 !important;
                }
                .vu-needle {
                    background: #0f172a !important;
                    box-shadow: 0 0 4px rgba(15, 23, 42, 0.5) !important;
                }
                .vu-needle-hub {
                    background: #cbd5e1 !important;
                    border-color: #94a3b8 !important;
                }
                .vu-brand-center, .vu-labels {
                    color: #475569 !important;
                }

                /* Talk & Microphone Button */
                .talk-btn {
                    background: radial-gradient(circle at 35% 35%, #ffffff 0%, #f1f5f9 60%, #e2e8f0 100%) !important;
                    border: 4px solid #cbd5e1 !important;
                    color: #0f172a !important;
                    box-shadow: 0 6px 18px rgba(0, 0, 0, 0.08), inset 0 2px 4px rgba(255, 255, 255, 0.9) !important;
                }
                .talk-btn:hover {
                    border-color: #94a3b8 !important;
                    transform: scale(1.02) !important;
                    box-shadow: 0 8px 22px rgba(0, 0, 0, 0.12), inset 0 2px 4px rgba(255, 255, 255, 1) !important;
                }
                .talk-btn.active, .talk-btn:active {
                    background: radial-gradient(circle at 35% 35%, #fecaca 0%, #f87171 70%, #dc2626 100%) !important;
                    border-color: #ef4444 !important;
                    color: #ffffff !important;
                    box-shadow: 0 0 20px rgba(239, 68, 68, 0.5), inset 0 0 10px rgba(255, 255, 255, 0.4) !important;
                }

                /* Stream Output Horizontal Meter Box */
                .stream-meter-box {
                    background: #f8fafc !important;
                    border: 1px solid #e2e8f0 !important;
                }
                .stream-meter-track {
                    background: #e2e8f0 !important;
                }
                .stream-meter-ticks span, .stream-meter-db, .stream-meter-label {
                    color: #475569 !important;
                }

                /* Pills & Option Buttons */
                .pill-option {
                    background: #ffffff !important;
                    border: 1px solid #cbd5e1 !important;
                    color: #334155 !important;
                }
                .pill-option:hover {
                    background: #f1f5f9 !important;
                    border-color: #94a3b8 !important;
                    color: #0f172a !important;
                }
                .pill-option.active {
                    background: #0284c7 !important;
                    border-color: #0284c7 !important;
                    color: #ffffff !important;
                }
                .listeners-pill {
                    background: #f1f5f9 !important;
                    border: 1px solid #cbd5e1 !important;
                    color: #334155 !important;
                }
                .on-air-badge.offline {
                    background: #f1f5f9 !important;
                    border-color: #cbd5e1 !important;
                    color: #475569 !important;
                }
                .topbar-tx-badge.tx-off {
                    background: #f1f5f9 !important;
                    border-color: #cbd5e1 !important;
                    color: #475569 !important;
                }

                /* Live Chat Viewport & Messages */
                #consoleChatContainer {
                    background: #f8fafc !important;
                    border: 1px solid #e2e8f0 !important;
                }
                #consoleChatContainer > div {
                    background: #ffffff !important;
                    border: 1px solid #e2e8f0 !important;
                    color: #0f172a !important;
                    box-shadow: 0 1px 2px rgba(0,0,0,0.03) !important;
                }
                #consoleChatContainer svg {
                    stroke: #64748b !important;
                }

                /* Music Library / Playlist */
                .playlist-row {
                    border-bottom: 1px solid #e2e8f0 !important;
                    color: #1e293b !important;
                }
                .playlist-row:hover {
                    background: #f1f5f9 !important;
                }
                .playlist-row.active-track {
                    background: #e0f2fe !important;
                }
                .playlist-row span, .playlist-row div {
                    color: #1e293b !important;
                }

                /* Switcher toggles */
                .elnotia-slider {
                    background-color: #cbd5e1 !important;
                }
                .elnotia-switch input:checked + .elnotia-slider {
                    background-color: #0284c7 !important;
                }

                /* Crisp Light Scrollbars */
                ::-webkit-scrollbar {
                    width: 6px;
                    height: 6px;
                }
                ::-webkit-scrollbar-track {
                    background: #f1f5f9 !important;
                }
                ::-webkit-scrollbar-thumb {
                    background: #cbd5e1 !important;
                    border-radius: 4px;
                }
                ::-webkit-scrollbar-thumb:hover {
                    background: #94a3b8 !important;
                }
                ");
                    }
                    // The style element closes here for both light and dark themes, so the light
                    // overrides always share one element with the variable block above them.
                    __builder.CloseElement();
                }
            }
            // The top bar holds three flex groups in order. The first has the menu, title, card,
            // column and plugin buttons and the profile picker. The second has the broadcast
            // badges and the FFmpeg warning. The third has the web player, share, listener, scan,
            // library and settings controls.
            __builder.OpenElement(9, "header");
            __builder.AddAttribute(10, "class", "elnotia-topbar");
            // This first group closes only after the venue profile block, so the profile picker
            // sits in the same row as the card buttons.
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "style", "display: flex; align-items: center; gap: 14px;");
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "class", "elnotia-menu-btn");
            __builder.AddAttribute(15, "title", "Add Cards / Layout");
#pragma warning disable BL0007 // Required for UI interactions
            // The menu icon, the Add / Manage Cards button and the Columns button all run the same
            // toggle. The add-card panel below also holds the column count, layout presets and
            // column names. Pressing any of the three while the panel is open closes it.
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                ShowAddCardMenu = !ShowAddCardMenu;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddMarkupContent(17, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><line x1=\"3\" y1=\"6\" x2=\"21\" y2=\"6\"></line>\n                <line x1=\"3\" y1=\"12\" x2=\"21\" y2=\"12\"></line>\n                <line x1=\"3\" y1=\"18\" x2=\"21\" y2=\"18\"></line></svg>");
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\n        ");
            // The inline white title color is exactly the kind of value the light theme remaps.
            // Its rule for spans containing "color: #fff" applies the dark text color with
            // !important, so the title stays readable on a light top bar.
            __builder.AddMarkupContent(19, "<span style=\"font-weight: 700; font-size: 15px; letter-spacing: 1px; color: #fff;\">Elnotia Console</span>\n        \n        ");
            __builder.OpenElement(20, "button");
            __builder.AddAttribute(21, "class", "elnotia-btn-primary");
            __builder.AddAttribute(22, "style", "padding: 4px 14px; font-size: 12px;");
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                ShowAddCardMenu = !ShowAddCardMenu;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddMarkupContent(24, "\n            + Add / Manage Cards ");
            // The hidden-card count is appended only when GetHiddenCardsCount returns a positive
            // number. A count of 3 makes the label read "+ Add / Manage Cards (3)". With zero, an
            // empty string follows and nothing is appended.
            __builder.AddContent(25, GetHiddenCardsCount() > 0 ? $"({GetHiddenCardsCount()})" : "");
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n\n        ");
            __builder.OpenElement(27, "button");
            __builder.AddAttribute(28, "class", "elnotia-btn-secondary");
            __builder.AddAttribute(29, "style", "padding: 4px 12px; font-size: 11px;");
#pragma warning disable BL0007 // Required for UI interactions
            // This handler is identical to the menu button's, so the Columns button opens the same
            // panel rather than a separate column dialog.
            __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                ShowAddCardMenu = !ShowAddCardMenu;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddAttribute(31, "title", "Change Column Widths & Layout Proportions");
            __builder.AddMarkupContent(32, "\n            📐 Columns: ");
            // The label shows GetLayoutModeName's result, so this button also acts as a readout of
            // the current layout on every render.
            __builder.AddContent(33, GetLayoutModeName());
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n\n        ");
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "class", "elnotia-btn-secondary");
            __builder.AddAttribute(37, "style", "padding: 4px 12px; font-size: 11px; background: rgba(139, 92, 246, 0.15); border: 1px solid rgba(139, 92, 246, 0.45); color: #c084fc; display: flex; align-items: center; gap: 6px; cursor: pointer;");
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                ShowPluginsModal = !ShowPluginsModal;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddAttribute(39, "title", "Manage Installed Plugins");
            __builder.AddMarkupContent(40, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 2v4M12 18v4M4.93 4.93l2.83 2.83M16.24 16.24l2.83 2.83M2 12h4M18 12h4M4.93 19.07l2.83-2.83M16.24 7.76l2.83-2.83\"></path></svg>\n            ");
            __builder.OpenElement(41, "span");
            __builder.AddMarkupContent(42, "🔌 Plugins (");
            // The enabled count and the total are separate text frames around a slash, and both
            // are recounted on every render. With five loaded plugins, two of them enabled, the
            // span reads "🔌 Plugins (2/5)".
            __builder.AddContent(43, PluginLoader.Plugins.Count(p => p.IsEnabled));
            __builder.AddContent(44, "/");
            __builder.AddContent(45, PluginLoader.Plugins.Count);
            __builder.AddContent(46, ")");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n\n        ");
            __builder.OpenElement(48, "div");
            // This container's inline background matches one of the light theme's substring
            // selectors, so under a light theme it is repainted with the light container color.
            __builder.AddAttribute(49, "style", "display: flex; align-items: center; gap: 6px; background: #161922; border: 1px solid #282f3e; border-radius: 6px; padding: 2px 8px;");
            __builder.AddMarkupContent(50, "<span style=\"font-size: 11px; color: #8b92a2; font-weight: 600;\">Venue Profile:</span>\n            ");
            __builder.OpenElement(51, "select");
            __builder.AddAttribute(52, "class", "elnotia-select");
            __builder.AddAttribute(53, "style", "padding: 2px 6px; font-size: 11px; max-width: 130px; height: 24px; border: none; background: transparent; color: #00d2ff; font-weight: 700; cursor: pointer;");
            // The select's value is the active profile name. After OnProfileSelectChanged switches
            // profiles, the next render moves the selection to the new name. If the name is
            // missing from AvailableProfileNames, no option matches the value.
            __builder.AddAttribute(54, "value", ProfileManager.CurrentProfile.ProfileName);
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProfileSelectChanged));
#pragma warning restore BL0007
            
            // One option is emitted per available name, all sharing the same sequence numbers.
            // Each option's value is the raw profile name, which is what the select's change event
            // carries to OnProfileSelectChanged.
            foreach (var pName in AvailableProfileNames)
            {
                __builder.OpenElement(56, "option");
                __builder.AddAttribute(57, "value", pName);
                // The option text is white on a dark inline background. The light theme's select
                // option rule restyles options only when they sit inside an elnotia-select, and
                // this select has that class.
                __builder.AddAttribute(58, "style", "background: #161922; color: #fff;");
                __builder.AddContent(59, pName);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\n            ");
            __builder.OpenElement(61, "button");
            __builder.AddAttribute(62, "class", "elnotia-dots-btn");
            __builder.AddAttribute(63, "style", "padding: 2px 4px; font-size: 12px; color: #00d2ff;");
            __builder.AddAttribute(64, "title", "Profile Management (Save As, Export, Import)");
#pragma warning disable BL0007 // Required for UI interactions
            // The folder button toggles the profile modal rendered further down. Inside the modal,
            // the backdrop, the ✕ and the Close button only set the flag to false.
            __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                ShowProfileModal = !ShowProfileModal;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddMarkupContent(66, "\n                📁\n            ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\n\n    \n    ");
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "style", "display: flex; align-items: center; gap: 10px;");
            __builder.OpenElement(70, "div");
            // The class gains "offline" only when not live. The live case leaves a trailing space
            // in the class string, which the browser ignores. This badge and the TX badge both
            // call ToggleBroadcast, so clicking either starts or stops the broadcast.
            __builder.AddAttribute(71, "class", "on-air-badge " + (IsLive ? "" : "offline"));
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBroadcast));

#pragma warning restore BL0007
            __builder.AddAttribute(73, "title", "Click to toggle broadcast");
            __builder.AddMarkupContent(74, "<span class=\"on-air-dot\"></span>\n            ");
            __builder.OpenElement(75, "span");
            __builder.AddContent(76, IsLive ? "ON AIR" : "OFFLINE");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(77, "\n        ");
            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "class", "topbar-tx-badge " + (IsLive ? "tx-on" : "tx-off"));
#pragma warning disable BL0007 // Required for UI interactions
            // The TX badge shares ToggleBroadcast with the ON AIR badge. Only the class, title and
            // label layout differ between the two.
            __builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBroadcast));

#pragma warning restore BL0007
            // The title and the tx-on/tx-off class read the same IsLive value, so the hint always
            // describes what the next click will do: "Stop TX" while live, "Start TX" while
            // offline.
            __builder.AddAttribute(81, "title", IsLive ? "Transmitter Active (Live Broadcasting) - Click to Stop TX" : "Transmitter Standby (Offline) - Click to Start TX");
            __builder.AddMarkupContent(82, "<span class=\"topbar-tx-dot\"></span>\n            ");
            __builder.AddMarkupContent(83, "<span class=\"topbar-tx-label\">TX</span>\n            ");
            // The meter fill carries a fixed id and gets no width, style or content from this
            // method, so no level value is set on it during these renders.
            __builder.AddMarkupContent(84, "<div class=\"topbar-tx-meter\"><div id=\"topbar-tx-indicator\" class=\"topbar-tx-fill\"></div></div>");
            __builder.CloseElement();
            // The warning button exists only while FFmpegService reports that FFmpeg is not
            // installed. Its click always opens the install modal rather than toggling it, and the
            // modal's own controls close it.
            if (!FFmpegService.IsInstalled)
            {
                __builder.OpenElement(85, "button");
                __builder.AddAttribute(86, "class", "elnotia-btn-danger");
                __builder.AddAttribute(87, "style", "padding: 4px 10px; font-size: 11px; display: flex; align-items: center; gap: 6px; background: rgba(239, 68, 68, 0.15); border: 1px solid #ef4444; color: #ef4444; border-radius: 6px; cursor: pointer;");
#pragma warning disable BL0007 // Required for UI interactions
                __builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                    ShowFFmpegModal = true;
                    return;
                }));

#pragma warning restore BL0007
                __builder.AddAttribute(89, "title", "FFmpeg not detected. Click for installation instructions.");
                __builder.AddMarkupContent(90, "<span>⚠️ FFmpeg Missing</span>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(91, "\n\n    \n    ");
            __builder.OpenElement(92, "div");
            __builder.AddAttribute(93, "style", "display: flex; align-items: center; gap: 12px;");
            // The web player and share buttons are emitted only while the page-level IsLive flag
            // is true. The listener count and the other controls after them render whether live or
            // not.
            if (IsLive)
            {
                __builder.OpenElement(94, "button");
                __builder.AddAttribute(95, "class", "listeners-pill");
                __builder.AddAttribute(96, "style", "background: #14171d; border: 1px solid rgba(0, 210, 255, 0.3); color: #00d2ff; cursor: pointer;");
#pragma warning disable BL0007 // Required for UI interactions
                __builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                    OpenInBrowser($"http://localhost:{ProfileManager.CurrentProfile.Port}");
                    return;
                }));

#pragma warning restore BL0007
                __builder.AddAttribute(98, "title", "Open Web Player in Default Browser");
                __builder.AddMarkupContent(99, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle>\n                    <line x1=\"2\" y1=\"12\" x2=\"22\" y2=\"12\"></line></svg>\n                ");
                __builder.OpenElement(100, "span");
                __builder.AddContent(101, "Web Player :");
                // The port is its own text frame after "Web Player :", so with port 8000 the pill
                // reads "Web Player :8000 ↗".
                __builder.AddContent(102, ProfileManager.CurrentProfile.Port);
                __builder.AddMarkupContent(103, " ↗");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(104, "\n            ");
                __builder.OpenElement(105, "button");
                __builder.AddAttribute(106, "class", "listeners-pill");
                __builder.AddAttribute(107, "style", "background: #14171d; border: 1px solid rgba(0, 210, 255, 0.3); color: #00d2ff; cursor: pointer;");
#pragma warning disable BL0007 // Required for UI interactions
                __builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                    // The share button toggles its modal. The modal's backdrop, ✕ and Close button
                    // only ever clear the flag.
                    ShowShareModal = !ShowShareModal;
                    return;
                }));

#pragma warning restore BL0007
                __builder.AddAttribute(109, "title", "Share station link with network or outside listeners");
                __builder.AddMarkupContent(110, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"18\" cy=\"5\" r=\"3\"></circle>\n                    <circle cx=\"6\" cy=\"12\" r=\"3\"></circle>\n                    <circle cx=\"18\" cy=\"19\" r=\"3\"></circle>\n                    <line x1=\"8.59\" y1=\"13.51\" x2=\"15.42\" y2=\"17.49\"></line>\n                    <line x1=\"15.41\" y1=\"6.51\" x2=\"8.59\" y2=\"10.49\"></line></svg>\n                ");
                __builder.AddMarkupContent(111, "<span>Share Stream</span>");
                __builder.CloseElement();
            }
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "listeners-pill");
            __builder.AddMarkupContent(114, "<svg width=\"15\" height=\"15\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path>\n                <circle cx=\"9\" cy=\"7\" r=\"4\"></circle>\n                <path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path>\n                <path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path></svg>\n            ");
            __builder.OpenElement(115, "span");
            __builder.AddContent(116, "Current listeners ");
            // The listener count is a separate text frame after a label with a trailing space.
            // With 12 listeners the span reads "Current listeners 12".
            __builder.AddContent(117, ListenerCount);
            __builder.CloseElement();
            __builder.CloseElement();
            // The indexing pill is present only while LibraryScanner.IsScanning reads true at
            // render time. Its visible text shows progress, and its tooltip adds the folder and
            // the current file.
            if (LibraryScanner.IsScanning)
            {
                __builder.OpenElement(118, "div");
                __builder.AddAttribute(119, "class", "elnotia-scan-indicator-pill");
                __builder.AddAttribute(120, "style", "display: flex; align-items: center; gap: 6px; background: rgba(0, 210, 255, 0.12); border: 1px solid rgba(0, 210, 255, 0.4); padding: 4px 10px; border-radius: 999px; font-size: 11px; color: #00d2ff; font-weight: 600;");
                __builder.AddAttribute(121, "title", $"Indexing {LibraryScanner.CurrentFolderPath}: {LibraryScanner.ScannedCount}/{LibraryScanner.TotalCount} ({LibraryScanner.CurrentFile})");
                __builder.AddMarkupContent(122, "<span style=\"width: 7px; height: 7px; border-radius: 50%; background: #00d2ff; display: inline-block;\"></span>\n                ");
                __builder.OpenElement(123, "span");
                __builder.AddContent(124, "Indexing: ");
                __builder.AddContent(125, LibraryScanner.ScannedCount);
                __builder.AddContent(126, " / ");
                __builder.AddContent(127, LibraryScanner.TotalCount);
                __builder.CloseElement();
                __builder.AddMarkupContent(128, "\n                ");
                __builder.OpenElement(129, "button");
                __builder.AddAttribute(130, "style", "background: none; border: none; color: #ef4444; font-size: 11px; cursor: pointer; padding: 0 2px; font-weight: bold;");
#pragma warning disable BL0007 // Required for UI interactions
                __builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                    // Cancel only calls CancelScan. The pill leaves the bar on a later render,
                    // once IsScanning reads false.
                    LibraryScanner.CancelScan();
                    return;
                }));

#pragma warning restore BL0007
                __builder.AddAttribute(132, "title", "Cancel background indexing");
                __builder.AddMarkupContent(133, "✕");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(134, "button");
            __builder.AddAttribute(135, "class", "elnotia-btn-secondary");
            __builder.AddAttribute(136, "style", "padding: 4px 10px; font-size: 12px; display: flex; align-items: center; gap: 6px; cursor: pointer;");
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                // The library modal opens with a plain assignment rather than a toggle. It closes
                // through the IsOpenChanged callback passed to StudioLibraryModal below.
                ShowStudioLibraryModal = true;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddAttribute(138, "title", "Open Fullscreen Music Library Studio");
            __builder.AddMarkupContent(139, "<span>📚 Music Library</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(140, "\n        ");
            __builder.OpenElement(141, "button");
            __builder.AddAttribute(142, "class", "elnotia-btn-secondary");
            __builder.AddAttribute(143, "style", "padding: 4px 10px; font-size: 12px; display: flex; align-items: center; gap: 6px; cursor: pointer;");
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                // The initial tab is set to "general" before the modal opens, so this button opens
                // the settings modal on that tab whatever tab was last passed in.
                AdminSettingsInitialTab = "general";
                ShowAdminSettingsModal = true;
                return;
            }));

#pragma warning restore BL0007
            __builder.AddAttribute(145, "title", "Application Settings, Updates & UI Scaling");
            __builder.AddMarkupContent(146, "<span>⚙️ Settings</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(147, "\n\n");
            // The settings modal component is rendered on every pass, and IsOpen alone decides
            // whether it shows. Because it stays in the tree between openings, Blazor keeps the
            // same component instance and any state it holds.
            __builder.OpenComponent<AdminSettingsModal>(148);
            __builder.AddComponentParameter(149, "InitialTab", AdminSettingsInitialTab);
#pragma warning disable BL0007
            // The modal reports scale changes as an int to OnUiScaleChanged. The zoom rule at the
            // top of this method is recomputed from the profile on each render.
            __builder.AddComponentParameter(150, "OnScaleChanged", EventCallback.Factory.Create<int>(this, OnUiScaleChanged));
#pragma warning restore BL0007
            __builder.AddComponentParameter(151, "IsOpen", ShowAdminSettingsModal);
#pragma warning disable BL0007
            // IsOpen and IsOpenChanged form a two-way binding. When the modal raises
            // IsOpenChanged, the lambda writes the new value into ShowAdminSettingsModal and the
            // page re-renders with that state. Closing from inside the modal passes false, and the
            // flag follows.
            __builder.AddComponentParameter(152, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ShowAdminSettingsModal = __value, ShowAdminSettingsModal)));
#pragma warning restore BL0007
            __builder.CloseComponent();
            __builder.AddMarkupContent(153, "\n");
            // The studio library receives the microphone service, the active mixer and four
            // callbacks. Mic state toggling, the mic button's down and up events and the
            // hear-myself toggle therefore all run through this page's methods while the library
            // is open.
            __builder.OpenComponent<StudioLibraryModal>(154);
            __builder.AddComponentParameter(155, "MicService", MicService);
            __builder.AddComponentParameter(156, "ActiveMixer", ActiveMixer);
#pragma warning disable BL0007
            __builder.AddComponentParameter(157, "OnToggleMicState", EventCallback.Factory.Create(this, ToggleMicState));
#pragma warning restore BL0007
#pragma warning disable BL0007
            __builder.AddComponentParameter(158, "OnMicDown", EventCallback.Factory.Create(this, OnMicButtonDown));
#pragma warning restore BL0007
#pragma warning disable BL0007
            __builder.AddComponentParameter(159, "OnMicUp", EventCallback.Factory.Create(this, OnMicButtonUp));
#pragma warning restore BL0007
#pragma warning disable BL0007
            __builder.AddComponentParameter(160, "OnToggleHearMyself", EventCallback.Factory.Create(this, ToggleHearMyself));
#pragma warning restore BL0007
            // This uses the same two-way pattern as the settings modal: the library's
            // IsOpenChanged writes straight back into ShowStudioLibraryModal.
            __builder.AddComponentParameter(161, "IsOpen", ShowStudioLibraryModal);
#pragma warning disable BL0007
            __builder.AddComponentParameter(162, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ShowStudioLibraryModal = __value, ShowStudioLibraryModal)));
#pragma warning restore BL0007
            __builder.CloseComponent();
            __builder.AddMarkupContent(163, "\n\n\n");
            // The station bar sits between the top bar and the modals. Its CSS is the base
            // stylesheet's station-switcher classes, plus the light-theme overrides when those
            // apply.
            __builder.OpenElement(164, "div");
            __builder.AddAttribute(165, "class", "station-switcher-bar");
            __builder.OpenElement(166, "div");
            __builder.AddAttribute(167, "class", "station-switcher-pills");
            __builder.AddMarkupContent(168, "<span style=\"font-size: 11px; font-weight: 700; color: #8e95a5; text-transform: uppercase; letter-spacing: 0.5px; margin-right: 4px;\">Stations:</span>");
            
            // Stations are listed in the order StationManager.GetAllStations returns them, and
            // each one becomes a pill.
            foreach (var station in StationManager.GetAllStations())
            {
                // A pill is marked active when its config Id equals ActiveStationConfig.Id. The
                // selection is held by the page's active config, not by any station flag.
                var isSelected = station.Config.Id == ActiveStationConfig.Id;
                __builder.OpenElement(169, "div");
                __builder.AddAttribute(170, "class", "station-tab-pill " + (isSelected ? "active" : ""));
#pragma warning disable BL0007 // Required for UI interactions
                // The lambda captures the foreach variable, which C# creates afresh on each pass,
                // so every pill selects its own station's Id.
                __builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                    SelectStation(station.Config.Id);
                    return;
                }));

#pragma warning restore BL0007
                __builder.OpenElement(172, "span");
                // The dot follows the station's own IsLive, which is separate from the page-level
                // IsLive that drives the top bar badges. Each station shows its own broadcast
                // state.
                __builder.AddAttribute(173, "class", "station-tab-dot " + (station.IsLive ? "live" : "offline"));
                __builder.CloseElement();
                __builder.AddMarkupContent(174, "\n                ");
                __builder.OpenElement(175, "span");
                __builder.AddAttribute(176, "class", "station-tab-name");
                __builder.AddContent(177, station.Config.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(178, "\n                ");
                __builder.OpenElement(179, "span");
                __builder.AddAttribute(180, "class", "station-tab-mount");
                __builder.AddContent(181, "/");
                // A slash is added in front of the stored mount as a separate text frame, so a
                // mount stored as "live" displays as "/live".
                __builder.AddContent(182, station.Config.MountPoint);
                __builder.CloseElement();
                // Only stations whose config is flagged IsPrimary get the star marker. All other
                // stations render without it.
                if (station.Config.IsPrimary)
                {
                    __builder.AddMarkupContent(183, "<span style=\"font-size: 9px; color: #f59e0b;\" title=\"Primary Root Station\">★</span>");
                }
                __builder.OpenElement(184, "button");
                __builder.AddAttribute(185, "class", "station-tab-onair-btn " + (station.IsLive ? "onair" : "offline"));
                // Stopping propagation keeps this button's click from bubbling to the pill's
                // onclick. Toggling a station's broadcast therefore does not also select that
                // station.
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 186, "onclick", true);
#pragma warning disable BL0007 // Required for UI interactions
                __builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                    // The station Id is captured per pass, as in the pill's handler, so this
                    // button toggles only its own station's broadcast.
                    ToggleStationBroadcast(station.Config.Id);
                    return;
                }));

#pragma warning restore BL0007
                __builder.AddAttribute(188, "title", station.IsLive ? "Station is Live. Click to Stop TX." : "Station is Standby. Click to Start TX.");
                __builder.AddContent(189, station.IsLive ? "ON AIR" : "OFF");
                __builder.CloseElement();
                
                // Remove buttons appear only while more than one station exists, so the last
                // station cannot be removed from this bar. With two stations both pills show ✕.
                // After one is removed, the remaining pill loses its ✕ on the next render.
                if (StationManager.GetAllStations().Count > 1)
                {
                    __builder.OpenElement(190, "button");
                    __builder.AddAttribute(191, "class", "station-tab-close-btn");
                    __builder.AddAttribute(192, "style", "background: transparent; border: none; color: #64748b; font-size: 11px; cursor: pointer; padding: 0 3px; line-height: 1; border-radius: 3px;");
                    // These handlers are plain strings, so they become ordinary inline DOM
                    // attributes run by the browser. The hover color change never reaches .NET and
                    // never causes a render.
                    __builder.AddAttribute(193, "onmouseover", "this.style.color='#ef4444'");
                    __builder.AddAttribute(194, "onmouseout", "this.style.color='#64748b'");
                    // As with the ON AIR button, propagation is stopped so that removing a station
                    // does not first select it through the pill's click.
                    WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 195, "onclick", true);
#pragma warning disable BL0007 // Required for UI interactions
                    __builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                        RemoveStation(station.Config.Id);
                        return;
                    }));


#pragma warning restore BL0007
                    __builder.AddAttribute(197, "title", "Remove " + station.Config.Name);
                    __builder.AddMarkupContent(198, "\n                        ✕\n                    ");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            
            __builder.OpenElement(199, "button");
            __builder.AddAttribute(200, "class", "station-add-btn");
#pragma warning disable BL0007 // Required for UI interactions
            // New stations are created by AddNewStationQuick. Any new pill appears on the next
            // render, because the loop above asks StationManager for the station list each time.
            __builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewStationQuick));

#pragma warning restore BL0007
            __builder.AddAttribute(202, "title", "Create a new station channel");
            __builder.AddMarkupContent(203, "\n            + New Station\n        ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(204, "\n    ");
            __builder.OpenElement(205, "div");
            __builder.AddAttribute(206, "style", "display: flex; align-items: center; gap: 8px;");
            __builder.OpenElement(207, "span");
            __builder.AddAttribute(208, "style", "font-size: 11px; color: #8e95a5;");
            __builder.AddContent(209, "Selected Station: ");
            __builder.OpenElement(210, "strong");
            __builder.AddAttribute(211, "style", "color: #00d2ff;");
            // This shows the name from ActiveStationConfig, the same object the pills compare
            // against, so it always matches the pill marked active.
            __builder.AddContent(212, ActiveStationConfig.Name);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(213, "\n        ");
            __builder.OpenElement(214, "button");
            __builder.AddAttribute(215, "class", "elnotia-btn-secondary");
            __builder.AddAttribute(216, "style", "padding: 2px 8px; font-size: 11px;");
#pragma warning disable BL0007 // Required for UI interactions
            __builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => {
                // Station settings open as a dashboard card, added through AddCard with the
                // "card-station-settings" key, rather than as a modal.
                AddCard("card-station-settings");
                return;
            }));

#pragma warning restore BL0007
            __builder.AddAttribute(218, "title", "Open Station Settings");
            __builder.AddMarkupContent(219, "\n            ⚙️ Station Settings\n        ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Profile management modal: Save As, Export, Import, and switch profiles -----------------------
            if (ShowProfileModal)
            {
                // The profile modal is a backdrop that closes on click, with the card nested
                // inside it. The card stops click propagation, so only clicks on the bare backdrop
                // close the modal.
                __builder.OpenElement(220, "div");
                __builder.AddAttribute(221, "class", "elnotia-modal-backdrop");
#pragma warning disable BL0007
                __builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowProfileModal = false; return; }));
#pragma warning restore BL0007
                __builder.OpenElement(223, "div");
                __builder.AddAttribute(224, "class", "elnotia-modal");
                __builder.AddAttribute(225, "style", "max-width: 480px; width: 90%;");
                // Without this stop, every click on an input or button inside the card would also
                // bubble to the backdrop and close the modal.
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 226, "onclick", true);
                
                __builder.OpenElement(227, "div");
                __builder.AddAttribute(228, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 16px;");
                __builder.AddMarkupContent(229, "<h3 style=\"margin: 0; font-size: 16px; font-weight: 700; color: #fff; display: flex; align-items: center; gap: 8px;\">\n                    📁 Stream Profiles &amp; Venues\n                </h3>\n                ");
                __builder.OpenElement(230, "button");
                __builder.AddAttribute(231, "class", "elnotia-dots-btn");
#pragma warning disable BL0007
                __builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowProfileModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(233, "✕");
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(234, "\n\n            ");
                __builder.AddMarkupContent(235, "<p style=\"font-size: 12px; color: #8b92a2; margin-top: 0; margin-bottom: 16px; line-height: 1.4;\">\n                Profiles save all your card layouts, collapsed states, DJ mixer EQ settings, audio routing, and branding for instant switching between different venues or shows.\n            </p>");
                
                // Notification message display ------------------------------------
                if (!string.IsNullOrEmpty(ProfileModalMessage))
                {
                    // The message box is left out when ProfileModalMessage is null or empty, so no
                    // empty highlighted strip shows.
                    __builder.OpenElement(236, "div");
                    __builder.AddAttribute(237, "style", "font-size: 12px; color: #00d2ff; background: rgba(0, 210, 255, 0.08); padding: 8px 12px; border-radius: 6px; border: 1px solid rgba(0, 210, 255, 0.2); margin-bottom: 14px;");
                    __builder.AddContent(238, ProfileModalMessage);
                    __builder.CloseElement();
                }
                
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "style", "margin-bottom: 14px;");
                __builder.OpenElement(241, "label");
                __builder.AddAttribute(242, "class", "elnotia-label");
                __builder.AddContent(243, "Active Profile: ");
                __builder.OpenElement(244, "strong");
                __builder.AddAttribute(245, "style", "color: #00d2ff;");
                // The active name is read from ProfileManager on each render, so it updates as
                // soon as a switch or save changes the current profile.
                __builder.AddContent(246, ProfileManager.CurrentProfile.ProfileName);
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(247, "\n                ");
                __builder.OpenElement(248, "div");
                __builder.AddAttribute(249, "style", "display: flex; gap: 8px; margin-top: 6px;");
                
                __builder.OpenElement(250, "button");
                __builder.AddAttribute(251, "class", "elnotia-btn-primary");
                __builder.AddAttribute(252, "style", "flex: 1;");
#pragma warning disable BL0007
                // Save, Export and Import each call a page method directly. None of these handlers
                // clears ShowProfileModal, so the modal stays open after them.
                __builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, QuickSaveCurrentProfile));
#pragma warning restore BL0007
                __builder.AddMarkupContent(254, "💾 Save Current State");
                __builder.CloseElement();
                
                __builder.AddMarkupContent(255, "\n                    ");
                __builder.OpenElement(256, "button");
                __builder.AddAttribute(257, "class", "elnotia-btn-secondary");
#pragma warning disable BL0007
                __builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCurrentProfile));
#pragma warning restore BL0007
                __builder.AddAttribute(259, "title", "Export profile to a .json file");
                __builder.AddMarkupContent(260, "↗ Export");
                __builder.CloseElement();
                
                __builder.AddMarkupContent(261, "\n                    ");
                __builder.OpenElement(262, "button");
                __builder.AddAttribute(263, "class", "elnotia-btn-secondary");
#pragma warning disable BL0007
                __builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportProfileFromFile));
#pragma warning restore BL0007
                __builder.AddAttribute(265, "title", "Import profile from a .json file");
                __builder.AddMarkupContent(266, "↙ Import");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(267, "\n\n            ");
                __builder.OpenElement(268, "div");
                __builder.AddAttribute(269, "style", "border-top: 1px dashed #282f3e; padding-top: 14px; margin-bottom: 14px;");
                __builder.AddMarkupContent(270, "<label class=\"elnotia-label\">Save As New Venue / Show Profile</label>\n                ");
                __builder.OpenElement(271, "div");
                __builder.AddAttribute(272, "style", "display: flex; gap: 8px; margin-top: 6px;");
                
                __builder.OpenElement(273, "input");
                __builder.AddAttribute(274, "type", "text");
                __builder.AddAttribute(275, "class", "elnotia-input");
                __builder.AddAttribute(276, "style", "flex: 1;");
                __builder.AddAttribute(277, "placeholder", "e.g. Club Night, Talk Radio");
                // The name field follows Blazor's bind pattern. BindConverter formats the value,
                // the binder on change writes the text back into NewProfileNameInput, and
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute, so the DOM and the field stay in step.
                __builder.AddAttribute(278, "value", BindConverter.FormatValue(NewProfileNameInput));
#pragma warning disable BL0007
                // The binder listens to change, which the browser raises when the text is
                // committed by leaving the field or pressing Enter, not on each keystroke.
                __builder.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, __value => NewProfileNameInput = __value, NewProfileNameInput));
                __builder.SetUpdatesAttributeName("value");
#pragma warning restore BL0007
                __builder.CloseElement();
                
                __builder.AddMarkupContent(280, "\n                    ");
                __builder.OpenElement(281, "button");
                __builder.AddAttribute(282, "class", "elnotia-btn-secondary");
#pragma warning disable BL0007
                __builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewProfileFromCurrent));
#pragma warning restore BL0007
                // Create stays disabled while the committed name is null, empty or only
                // whitespace. Because binding uses change, the button reflects the last committed
                // text, not characters still being typed.
                __builder.AddAttribute(284, "disabled", string.IsNullOrWhiteSpace(NewProfileNameInput));
                __builder.AddContent(285, "Create");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(286, "\n\n            ");
                __builder.OpenElement(287, "div");
                __builder.AddAttribute(288, "style", "border-top: 1px dashed #282f3e; padding-top: 14px;");
                __builder.AddMarkupContent(289, "<label class=\"elnotia-label\">Switch or Manage Saved Profiles</label>\n                ");
                __builder.OpenElement(290, "div");
                __builder.AddAttribute(291, "style", "display: flex; flex-direction: column; gap: 6px; max-height: 180px; overflow-y: auto; margin-top: 6px;");
                
                // Each saved profile gets one row. The handlers below capture the per-iteration
                // pName, so each row's buttons act on their own profile.
                foreach (var pName in AvailableProfileNames)
                {
                    __builder.OpenElement(292, "div");
                    // Rows use the same inline dark background as the venue picker, which the
                    // light-theme substring rule repaints under light themes.
                    __builder.AddAttribute(293, "style", "display: flex; justify-content: space-between; align-items: center; background: #161922; border: 1px solid #232731; border-radius: 6px; padding: 6px 10px;");
                    
                    __builder.OpenElement(294, "div");
                    __builder.AddAttribute(295, "style", "display: flex; align-items: center; gap: 8px;");
                    
                    // Case is ignored when matching the active profile. A listed "club night"
                    // counts as active when the current profile is named "Club Night", and it gets
                    // the check mark and "(Active)".
                    if (string.Equals(pName, ProfileManager.CurrentProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
                    {
                        __builder.OpenElement(296, "span");
                        __builder.AddAttribute(297, "style", "color: #00d2ff; font-weight: 700; font-size: 12px;");
                        __builder.AddMarkupContent(298, "✓ ");
                        __builder.AddContent(299, pName);
                        __builder.AddContent(300, " (Active)");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(301, "span");
                        __builder.AddAttribute(302, "style", "color: #ccc; font-size: 12px;");
                        __builder.AddContent(303, pName);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    
                    __builder.AddMarkupContent(304, "\n                            ");
                    __builder.OpenElement(305, "div");
                    __builder.AddAttribute(306, "style", "display: flex; gap: 4px;");
                    // Only inactive profiles get a Switch button. It uses the same
                    // case-insensitive comparison, so a row is never offered a switch to the
                    // profile already in use.
                    if (!string.Equals(pName, ProfileManager.CurrentProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
                    {
                        __builder.OpenElement(307, "button");
                        __builder.AddAttribute(308, "class", "elnotia-btn-secondary");
                        __builder.AddAttribute(309, "style", "font-size: 11px; padding: 2px 8px;");
#pragma warning disable BL0007
                        __builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SwitchToProfile(pName); return; }));
#pragma warning restore BL0007
                        __builder.AddContent(311, "Switch");
                        __builder.CloseElement();
                    }
                    // Delete is hidden for the name "Default" in any letter case. The test looks
                    // only at the name, so a non-default profile shows the delete button even
                    // while it is active.
                    if (!string.Equals(pName, "Default", StringComparison.OrdinalIgnoreCase))
                    {
                        __builder.OpenElement(312, "button");
                        __builder.AddAttribute(313, "class", "elnotia-dots-btn");
                        __builder.AddAttribute(314, "style", "color: #ef4444; font-size: 12px; padding: 2px 6px;");
                        __builder.AddAttribute(315, "title", "Delete Profile");
#pragma warning disable BL0007
                        __builder.AddAttribute(316, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DeleteCustomProfile(pName); return; }));
#pragma warning restore BL0007
                        __builder.AddMarkupContent(317, "🗑");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(318, "\n\n            ");
                __builder.OpenElement(319, "div");
                __builder.AddAttribute(320, "style", "display: flex; justify-content: flex-end; margin-top: 16px; border-top: 1px solid #232731; padding-top: 12px;");
                __builder.OpenElement(321, "button");
                __builder.AddAttribute(322, "class", "elnotia-btn-secondary");
#pragma warning disable BL0007
                // The footer Close only clears the flag, like the backdrop and the ✕. No profile
                // state is saved on close.
                __builder.AddAttribute(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowProfileModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddContent(324, "Close");
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.CloseElement(); // card
                __builder.CloseElement(); // backdrop
            }

            // Sharing Stream & Network IP Modal Dialog ------------------------
            if (ShowShareModal)
            {
                // The share modal uses inline styles instead of the modal classes, with the same
                // backdrop-closes and card-stops-propagation arrangement as the profile modal. Its
                // z-index is 999.
                __builder.OpenElement(325, "div");
                // This inline style contains "position: fixed; inset: 0", which the light theme's
                // backdrop selector matches. Under light themes the overlay gets the light tint
                // and blur.
                __builder.AddAttribute(326, "style", "position: fixed; inset: 0; background: rgba(0,0,0,0.75); display: flex; align-items: center; justify-content: center; z-index: 999;");
#pragma warning disable BL0007 // Modal interactions
                __builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowShareModal = false; return; }));

#pragma warning restore BL0007
                __builder.OpenElement(328, "div");
                // The card's inline "background: #181b22" is matched by the light theme's modal
                // rule, which turns it white with dark text.
                __builder.AddAttribute(329, "style", "background: #181b22; border: 1px solid #2d323e; border-radius: 12px; padding: 24px; max-width: 540px; width: 92%; box-shadow: 0 16px 40px rgba(0,0,0,0.85);");
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 330, "onclick", true);
                
                __builder.OpenElement(331, "div");
                __builder.AddAttribute(332, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 16px;");
                __builder.AddMarkupContent(333, "<h3 style=\"margin: 0; font-size: 16px; color: #fff; display: flex; align-items: center; gap: 8px;\">\n                    🌐 Share Broadcast Stream\n                </h3>\n                ");
                __builder.OpenElement(334, "button");
                __builder.AddAttribute(335, "class", "elnotia-dots-btn");
#pragma warning disable BL0007
                __builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowShareModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(337, "✕");
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(338, "\n            \n            ");
                __builder.AddMarkupContent(339, "<p style=\"font-size: 12px; color: #94a3b8; margin-top: 0; margin-bottom: 16px; line-height: 1.5;\">\n                Listeners can tune in by opening these links in their web browser or media player.\n            </p>\n\n            ");
                
                __builder.OpenElement(340, "div");
                __builder.AddAttribute(341, "style", "display: flex; flex-direction: column; gap: 14px;");
                
                // 1. Local Machine Section
                __builder.OpenElement(342, "div");
                // Each of the four link sections uses an inline container background that appears
                // in the light theme's container list, so all of them lighten together.
                __builder.AddAttribute(343, "style", "background: #12141a; border: 1px solid #232731; border-radius: 8px; padding: 12px;");
                __builder.AddMarkupContent(344, "<div style=\"display: flex; justify-content: space-between; align-items: center; margin-bottom: 6px;\"><span style=\"font-size: 11px; font-weight: 700; color: #38bdf8; letter-spacing: 0.5px;\">LOCAL MACHINE</span>\n                        <span style=\"font-size: 11px; color: #64748b;\">This computer</span></div>\n                    ");
                __builder.OpenElement(345, "div");
                __builder.AddAttribute(346, "style", "display: flex; gap: 8px; align-items: center;");
                __builder.OpenElement(347, "div");
                __builder.AddAttribute(348, "style", "flex: 1; display: flex; align-items: center; background: #1a1d26; border: 1px solid #2d323e; border-radius: 6px; padding: 6px 10px; overflow: hidden; cursor: pointer;");
#pragma warning disable BL0007
                // Both the URL block and the Open button open the localhost address built from the
                // profile port. Copy passes the tag "Localhost", so only this row's button changes
                // its label after copying.
                __builder.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser($"http://localhost:{ProfileManager.CurrentProfile.Port}"); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(350, "title", "Click to open in browser");
                __builder.OpenElement(351, "span");
                __builder.AddAttribute(352, "style", "color: #38bdf8; text-decoration: underline; font-family: monospace; font-size: 12px; text-overflow: ellipsis; overflow: hidden; white-space: nowrap;");
                __builder.AddMarkupContent(353, "\n                                http://localhost:");
                __builder.AddContent(354, ProfileManager.CurrentProfile.Port);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(355, "\n                        ");
                __builder.OpenElement(356, "button");
                __builder.AddAttribute(357, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(358, "style", "padding: 6px 12px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser($"http://localhost:{ProfileManager.CurrentProfile.Port}"); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(360, "title", "Open in default browser");
                __builder.AddMarkupContent(361, "\n                            Open ↗\n                        ");
                __builder.CloseElement();
                __builder.AddMarkupContent(362, "\n                        ");
                __builder.OpenElement(363, "button");
                __builder.AddAttribute(364, "class", "elnotia-btn-primary");
                __builder.AddAttribute(365, "style", "padding: 6px 14px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { CopyUrl($"http://localhost:{ProfileManager.CurrentProfile.Port}", "Localhost"); return; }));
#pragma warning restore BL0007
                // CopiedUrlTarget holds the tag of the last copied row, so at most one of the four
                // copy buttons reads "✓ Copied!" at a time. Copying the LAN address moves the
                // label from this row to that one.
                __builder.AddContent(367, CopiedUrlTarget == "Localhost" ? "✓ Copied!" : "Copy");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                // 2. Local Network IP (LAN) Section
                __builder.AddMarkupContent(368, "\n\n                \n                ");
                __builder.OpenElement(369, "div");
                __builder.AddAttribute(370, "style", "background: #12141a; border: 1px solid #232731; border-radius: 8px; padding: 12px;");
                __builder.AddMarkupContent(371, "<div style=\"display: flex; justify-content: space-between; align-items: center; margin-bottom: 6px;\"><span style=\"font-size: 11px; font-weight: 700; color: #00d2ff; letter-spacing: 0.5px;\">LOCAL NETWORK (WI-FI / LAN)</span>\n                        <span style=\"font-size: 11px; color: #64748b;\">For devices on your home network</span></div>\n                    ");
                __builder.OpenElement(372, "div");
                __builder.AddAttribute(373, "style", "display: flex; gap: 8px; align-items: center;");
                __builder.OpenElement(374, "div");
                __builder.AddAttribute(375, "style", "flex: 1; display: flex; align-items: center; background: #1a1d26; border: 1px solid #2d323e; border-radius: 6px; padding: 6px 10px; overflow: hidden; cursor: pointer;");
#pragma warning disable BL0007
                __builder.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser(GetLocalNetworkUrl()); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(377, "title", "Click to open in browser");
                __builder.OpenElement(378, "span");
                __builder.AddAttribute(379, "style", "color: #00d2ff; text-decoration: underline; font-family: monospace; font-size: 12px; text-overflow: ellipsis; overflow: hidden; white-space: nowrap;");
                // GetLocalNetworkUrl is called separately to display, open and copy the address,
                // and again in the media player section. Each of these uses whatever it returns at
                // that moment.
                __builder.AddContent(380, GetLocalNetworkUrl());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(381, "\n                        ");
                __builder.OpenElement(382, "button");
                __builder.AddAttribute(383, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(384, "style", "padding: 6px 12px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(385, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser(GetLocalNetworkUrl()); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(386, "title", "Open in default browser");
                __builder.AddMarkupContent(387, "\n                            Open ↗\n                        ");
                __builder.CloseElement();
                __builder.AddMarkupContent(388, "\n                        ");
                __builder.OpenElement(389, "button");
                __builder.AddAttribute(390, "class", "elnotia-btn-primary");
                __builder.AddAttribute(391, "style", "padding: 6px 14px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(392, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { CopyUrl(GetLocalNetworkUrl(), "LAN"); return; }));
#pragma warning restore BL0007
                __builder.AddContent(393, CopiedUrlTarget == "LAN" ? "✓ Copied!" : "Copy");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                // 3. Public External IP & UPnP (WAN) Section
                __builder.AddMarkupContent(394, "\n\n                \n                ");
                __builder.OpenElement(395, "div");
                __builder.AddAttribute(396, "style", "background: #12141a; border: 1px solid #232731; border-radius: 8px; padding: 12px;");
                __builder.AddMarkupContent(397, "<div style=\"display: flex; justify-content: space-between; align-items: center; margin-bottom: 6px;\"><span style=\"font-size: 11px; font-weight: 700; color: #10b981; letter-spacing: 0.5px;\">OUTSIDE NETWORK (INTERNET)</span>\n                        <span style=\"font-size: 11px; color: #64748b;\">For remote listeners anywhere</span></div>\n                    ");
                __builder.OpenElement(398, "div");
                __builder.AddAttribute(399, "style", "display: flex; gap: 8px; align-items: center;");
                __builder.OpenElement(400, "div");
                __builder.AddAttribute(401, "style", "flex: 1; display: flex; align-items: center; background: #1a1d26; border: 1px solid #2d323e; border-radius: 6px; padding: 6px 10px; overflow: hidden; cursor: pointer;");
#pragma warning disable BL0007
                __builder.AddAttribute(402, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser(GetOutsideNetworkUrl()); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(403, "title", "Click to open in browser");
                __builder.OpenElement(404, "span");
                __builder.AddAttribute(405, "style", "color: #10b981; text-decoration: underline; font-family: monospace; font-size: 12px; text-overflow: ellipsis; overflow: hidden; white-space: nowrap;");
                // The outside address comes from GetOutsideNetworkUrl on each use, in the same way
                // as the LAN row, and its copy tag is "WAN".
                __builder.AddContent(406, GetOutsideNetworkUrl());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(407, "\n                        ");
                __builder.OpenElement(408, "button");
                __builder.AddAttribute(409, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(410, "style", "padding: 6px 12px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(411, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser(GetOutsideNetworkUrl()); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(412, "title", "Open in default browser");
                __builder.AddMarkupContent(413, "\n                            Open ↗\n                        ");
                __builder.CloseElement();
                __builder.AddMarkupContent(414, "\n                        ");
                __builder.OpenElement(415, "button");
                __builder.AddAttribute(416, "class", "elnotia-btn-primary");
                __builder.AddAttribute(417, "style", "padding: 6px 14px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { CopyUrl(GetOutsideNetworkUrl(), "WAN"); return; }));
#pragma warning restore BL0007
                __builder.AddContent(419, CopiedUrlTarget == "WAN" ? "✓ Copied!" : "Copy");
                __builder.CloseElement();
                __builder.CloseElement();
                
                // UPnP Status & Manual instructions -----------------------------
                __builder.AddMarkupContent(420, "\n                    ");
                __builder.OpenElement(421, "div");
                __builder.AddAttribute(422, "style", "margin-top: 8px; font-size: 11px; display: flex; align-items: center; justify-content: space-between;");
                __builder.OpenElement(423, "span");
                // The color and the text use the same nested test in the same order. A mapped port
                // gives green "ready". Otherwise an enabled UPnP setting gives amber "pending".
                // Otherwise the status is grey "disabled". A mapped port wins even when the
                // profile setting has since been turned off.
                __builder.AddAttribute(424, "style", "color: " + (NetworkDiscovery.IsUpnpMapped ? "#10b981" : ProfileManager.CurrentProfile.EnableUpnpPortForwarding ? "#eab308" : "#64748b") + ";");
                __builder.AddContent(425, NetworkDiscovery.IsUpnpMapped ? "● UPnP Port Forwarded & Ready" : ProfileManager.CurrentProfile.EnableUpnpPortForwarding ? "○ Port forwarding pending / manual config" : "○ UPnP Disabled");
                __builder.CloseElement();
                __builder.AddMarkupContent(426, "\n                        ");
                __builder.OpenElement(427, "button");
                __builder.AddAttribute(428, "class", "pill-option");
                __builder.AddAttribute(429, "style", "padding: 2px 8px; font-size: 10px;");
#pragma warning disable BL0007
                // Refresh calls RefreshNetworkStatus. The status line above reads NetworkDiscovery
                // and the profile on the next render.
                __builder.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshNetworkStatus));
#pragma warning restore BL0007
                __builder.AddMarkupContent(431, "↻ Refresh");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                // 4. Media Player (VLC/Winamp) Stream URL Section
                __builder.AddMarkupContent(432, "\n\n                \n                ");
                __builder.OpenElement(433, "div");
                __builder.AddAttribute(434, "style", "background: #12141a; border: 1px solid #232731; border-radius: 8px; padding: 12px;");
                __builder.OpenElement(435, "div");
                __builder.AddAttribute(436, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 6px;");
                __builder.AddMarkupContent(437, "<span style=\"font-size: 11px; font-weight: 700; color: #f59e0b; letter-spacing: 0.5px;\">MEDIA PLAYERS (VLC, WINAMP, MPV)</span>\n                        ");
                __builder.OpenElement(438, "span");
                __builder.AddAttribute(439, "style", "font-size: 11px; color: #64748b;");
                __builder.AddContent(440, "Direct Stream Endpoint (/");
                // The heading shows the normalized mount after a slash added here. A mount of
                // "live" reads "Direct Stream Endpoint (/live)".
                __builder.AddContent(441, GetNormalizedMount());
                __builder.AddContent(442, ")");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(443, "\n                    ");
                __builder.OpenElement(444, "div");
                __builder.AddAttribute(445, "style", "display: flex; gap: 8px; align-items: center;");
                __builder.OpenElement(446, "div");
                __builder.AddAttribute(447, "style", "flex: 1; display: flex; align-items: center; background: #1a1d26; border: 1px solid #2d323e; border-radius: 6px; padding: 6px 10px; overflow: hidden;");
                __builder.OpenElement(448, "span");
                __builder.AddAttribute(449, "style", "color: #f59e0b; font-family: monospace; font-size: 12px; text-overflow: ellipsis; overflow: hidden; white-space: nowrap;");
                __builder.AddContent(450, GetLocalNetworkUrl());
                __builder.AddContent(451, "/");
                __builder.AddContent(452, GetNormalizedMount());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(453, "\n                        ");
                __builder.OpenElement(454, "button");
                __builder.AddAttribute(455, "class", "elnotia-btn-primary");
                __builder.AddAttribute(456, "style", "padding: 6px 14px; font-size: 12px; white-space: nowrap; background: #f59e0b; border-color: #f59e0b;");
#pragma warning disable BL0007
                // Copy builds the same string as the display and tags it "VLC". That tag switches
                // this button to "✓ Copied!" and returns the other rows to "Copy".
                __builder.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { CopyUrl(GetLocalNetworkUrl() + "/" + GetNormalizedMount(), "VLC"); return; }));
#pragma warning restore BL0007
                __builder.AddContent(458, CopiedUrlTarget == "VLC" ? "✓ Copied!" : "Copy Stream URL");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(459, "\n                    ");
                __builder.AddMarkupContent(460, "<div style=\"font-size: 11px; color: #8e95a5; margin-top: 6px;\">\n                        💡 In VLC: <em>Media → Open Network Stream (Ctrl+N)</em> → paste this URL.\n                    </div>");
                __builder.CloseElement();
                __builder.CloseElement();
                
                // Footer
                __builder.AddMarkupContent(461, "\n            \n            ");
                __builder.OpenElement(462, "div");
                __builder.AddAttribute(463, "style", "margin-top: 18px; text-align: right;");
                __builder.OpenElement(464, "button");
                __builder.AddAttribute(465, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(466, "style", "padding: 6px 16px; font-size: 12px;");
#pragma warning disable BL0007
                __builder.AddAttribute(467, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowShareModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddContent(468, "Close");
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.CloseElement(); // card
                __builder.CloseElement(); // backdrop
            }

            // Plugins Management Modal --------------------------------------
            if (ShowPluginsModal)
            {
                // The plugins modal also uses the inline backdrop pattern at z-index 999. Its card
                // caps height at 85vh and lets the plugin list in the middle scroll.
                __builder.OpenElement(469, "div");
                __builder.AddAttribute(470, "style", "position: fixed; inset: 0; background: rgba(0,0,0,0.8); display: flex; align-items: center; justify-content: center; z-index: 999;");
#pragma warning disable BL0007
                __builder.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowPluginsModal = false; return; }));
#pragma warning restore BL0007
                __builder.OpenElement(472, "div");
                __builder.AddAttribute(473, "style", "background: #181b22; border: 1px solid #2d323e; border-radius: 14px; padding: 24px; max-width: 680px; width: 92%; max-height: 85vh; display: flex; flex-direction: column; box-shadow: 0 20px 50px rgba(0,0,0,0.9);");
                // Propagation is stopped at the card so that toggling a plugin or pressing Rescan
                // does not also bubble to the backdrop and close the modal.
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 474, "onclick", true);
                
                __builder.OpenElement(475, "div");
                __builder.AddAttribute(476, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 16px; border-bottom: 1px solid #2d323e; padding-bottom: 14px;");
                __builder.AddMarkupContent(477, "<div style=\"display: flex; align-items: center; gap: 10px;\"><div style=\"background: rgba(139, 92, 246, 0.2); border: 1px solid rgba(139, 92, 246, 0.4); border-radius: 8px; width: 36px; height: 36px; display: flex; align-items: center; justify-content: center; color: #c084fc;\"><svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"2\" width=\"20\" height=\"20\" rx=\"5\" ry=\"5\"></rect>\n                            <path d=\"M16 11.37A4 4 0 1 1 12.63 8 4 4 0 0 1 16 11.37z\"></path>\n                            <line x1=\"17.5\" y1=\"6.5\" x2=\"17.51\" y2=\"6.5\"></line></svg></div>\n                    <div><h3 style=\"margin: 0; font-size: 17px; font-weight: 700; color: #f8fafc;\">Plugins Manager</h3>\n                        <p style=\"margin: 2px 0 0 0; font-size: 12px; color: #94a3b8;\">Enable or disable installed broadcast plugins</p></div></div>\n                ");
                __builder.OpenElement(478, "button");
                __builder.AddAttribute(479, "class", "elnotia-dots-btn");
#pragma warning disable BL0007
                __builder.AddAttribute(480, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowPluginsModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(481, "✕");
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.AddMarkupContent(482, "\n\n            ");
                __builder.OpenElement(483, "div");
                __builder.AddAttribute(484, "style", "overflow-y: auto; flex: 1; padding-right: 6px; display: flex; flex-direction: column; gap: 10px; margin-bottom: 16px;");

                // With no loaded plugins, a fixed help message replaces the list. Otherwise each
                // plugin renders one row.
                if (PluginLoader.Plugins.Count == 0)
                {
                    __builder.AddMarkupContent(485, "<div style=\"text-align: center; padding: 40px 20px; color: #64748b;\"><p style=\"font-size: 14px;\">No plugins detected.</p>\n                        <p style=\"font-size: 12px; margin-top: 6px;\">Place plugin assemblies (<code>.dll</code>) or Python plugins into <code>~/.elnotia/plugins/</code>.</p></div>");
                }
                else
                {
                    foreach (var plugin in PluginLoader.Plugins)
                    {
                        __builder.OpenElement(486, "div");
                        // The border color and the status badge both follow IsEnabled. An enabled
                        // plugin shows a tinted border and "ACTIVE", and a disabled one shows a
                        // neutral border and "DISABLED".
                        __builder.AddAttribute(487, "style", "background: #12141a; border: 1px solid " + (plugin.IsEnabled ? "rgba(139, 92, 246, 0.3)" : "#222630") + "; border-radius: 10px; padding: 14px 16px; display: flex; align-items: center; justify-content: space-between; gap: 14px;");
                        
                        __builder.OpenElement(488, "div");
                        __builder.AddAttribute(489, "style", "flex: 1; min-width: 0;");
                        
                        __builder.OpenElement(490, "div");
                        __builder.AddAttribute(491, "style", "display: flex; align-items: center; gap: 8px;");
                        __builder.OpenElement(492, "span");
                        __builder.AddAttribute(493, "style", "font-size: 14px; font-weight: 600; color: #f1f5f9;");
                        __builder.AddContent(494, plugin.Name);
                        __builder.CloseElement();
                        
                        // The Python badge requires PluginType to equal "Python" exactly,
                        // including case. Any other type shows no type badge.
                        if (plugin.PluginType == "Python")
                        {
                            __builder.AddMarkupContent(495, "<span style=\"font-size: 10px; padding: 1px 6px; border-radius: 4px; background: rgba(59, 130, 246, 0.15); color: #60a5fa; font-weight: 700; border: 1px solid rgba(59, 130, 246, 0.3);\">Python</span>");
                        }
                        
                        __builder.OpenElement(496, "span");
                        __builder.AddAttribute(497, "style", "font-size: 10px; padding: 2px 6px; border-radius: 4px; background: " + (plugin.IsEnabled ? "rgba(34, 197, 94, 0.15)" : "rgba(100, 116, 139, 0.2)") + "; color: " + (plugin.IsEnabled ? "#4ade80" : "#94a3b8") + "; font-weight: 600;");
                        __builder.AddContent(498, plugin.IsEnabled ? "ACTIVE" : "DISABLED");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        
                        __builder.AddMarkupContent(499, "\n                                ");
                        __builder.OpenElement(500, "div");
                        __builder.AddAttribute(501, "style", "font-size: 11px; color: #64748b; margin-top: 3px;");
                        __builder.OpenElement(502, "span");
                        // The version is prefixed with "v" as a separate frame, so a Version of
                        // "1.2.0" reads "v1.2.0".
                        __builder.AddContent(503, "v");
                        __builder.AddContent(504, plugin.Version);
                        __builder.CloseElement();
                        
                        // The author span is added only for a non-whitespace Author and is
                        // prefixed with " • by ". A plugin without an author shows the version
                        // alone.
                        if (!string.IsNullOrWhiteSpace(plugin.Author))
                        {
                            __builder.OpenElement(505, "span");
                            __builder.AddMarkupContent(506, " • by ");
                            __builder.AddContent(507, plugin.Author);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        
                        __builder.AddMarkupContent(508, "\n\n                            ");
                        __builder.OpenElement(509, "button");
                        // The button's class and its ON/OFF label show the current state, while
                        // the click asks TogglePlugin to flip it for this plugin's Id.
                        __builder.AddAttribute(510, "class", "elnotia-btn " + (plugin.IsEnabled ? "elnotia-btn-primary" : "elnotia-btn-secondary"));
                        __builder.AddAttribute(511, "style", "padding: 6px 14px; font-size: 12px; border-radius: 20px; font-weight: 600; min-width: 72px; text-align: center; cursor: pointer;");
#pragma warning disable BL0007
                        // The plugin variable is captured per iteration, so each button toggles
                        // its own plugin's Id.
                        __builder.AddAttribute(512, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { TogglePlugin(plugin.Id); return; }));
#pragma warning restore BL0007
                        __builder.AddContent(513, plugin.IsEnabled ? "ON" : "OFF");
                        __builder.CloseElement();
                        
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();

                __builder.AddMarkupContent(514, "\n\n            ");
                __builder.OpenElement(515, "div");
                __builder.AddAttribute(516, "style", "border-top: 1px solid #2d323e; padding-top: 14px; display: flex; justify-content: space-between; align-items: center;");
                __builder.OpenElement(517, "div");
                __builder.AddAttribute(518, "style", "display: flex; gap: 8px;");
                __builder.OpenElement(519, "button");
                __builder.AddAttribute(520, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(521, "style", "padding: 6px 14px; font-size: 12px; display: flex; align-items: center; gap: 6px;");
#pragma warning disable BL0007
                __builder.AddAttribute(522, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPluginsFolder));
#pragma warning restore BL0007
                __builder.AddMarkupContent(523, "<span>📁 Open Plugins Folder</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(524, "\n                    ");
                __builder.OpenElement(525, "button");
                __builder.AddAttribute(526, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(527, "style", "padding: 6px 14px; font-size: 12px; display: flex; align-items: center; gap: 6px;");
#pragma warning disable BL0007
                // Rescan calls ReloadPlugins. The list and the top-bar count are read from
                // PluginLoader.Plugins again on the next render.
                __builder.AddAttribute(528, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadPlugins));
#pragma warning restore BL0007
                __builder.AddMarkupContent(529, "<span>🔄 Rescan</span>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(530, "\n                ");
                __builder.OpenElement(531, "button");
                __builder.AddAttribute(532, "class", "elnotia-btn-primary");
                __builder.AddAttribute(533, "style", "padding: 6px 18px; font-size: 12px;");
#pragma warning disable BL0007
                __builder.AddAttribute(534, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowPluginsModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddContent(535, "Done");
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.CloseElement(); // card
                __builder.CloseElement(); // backdrop
            }

            // Missing FFmpeg Modal --------------------------------------------------
            if (ShowFFmpegModal)
            {
                // This overlay sits at z-index 1000, one above the share and plugins overlays at
                // 999, so it covers them if both are open.
                __builder.OpenElement(536, "div");
                __builder.AddAttribute(537, "style", "position: fixed; inset: 0; background: rgba(0,0,0,0.8); display: flex; align-items: center; justify-content: center; z-index: 1000;");
#pragma warning disable BL0007
                __builder.AddAttribute(538, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowFFmpegModal = false; return; }));
#pragma warning restore BL0007
                __builder.OpenElement(539, "div");
                // The card stops click propagation, so using the copy or launch buttons inside
                // does not reach the backdrop's close handler.
                __builder.AddAttribute(540, "style", "background: #181b22; border: 1px solid #ef4444; border-radius: 12px; padding: 24px; max-width: 580px; width: 92%; box-shadow: 0 16px 40px rgba(0,0,0,0.9);");
                WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 541, "onclick", true);
                
                __builder.OpenElement(542, "div");
                __builder.AddAttribute(543, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 14px;");
                __builder.AddMarkupContent(544, "<h3 style=\"margin: 0; font-size: 17px; color: #f87171; display: flex; align-items: center; gap: 8px;\">\n                    ⚠️ FFmpeg Required for Streaming\n                </h3>\n                ");
                __builder.OpenElement(545, "button");
                __builder.AddAttribute(546, "class", "elnotia-dots-btn");
#pragma warning disable BL0007
                __builder.AddAttribute(547, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowFFmpegModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(548, "✕");
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(549, "\n\n            ");
                __builder.AddMarkupContent(550, "<p style=\"font-size: 13px; color: #cbd5e1; margin-top: 0; margin-bottom: 16px; line-height: 1.5;\">\n                Elnotia requires <strong>FFmpeg</strong> on your computer to encode live audio into <strong>MP3, AAC, FLAC, and Opus</strong> streams for your listeners.\n            </p>\n\n            ");
                
                __builder.OpenElement(551, "div");
                __builder.AddAttribute(552, "style", "display: flex; flex-direction: column; gap: 14px;");
                
                // Recommended (WinGet) Box
                __builder.OpenElement(553, "div");
                __builder.AddAttribute(554, "style", "background: #12141a; border: 1px solid rgba(0, 210, 255, 0.4); border-radius: 8px; padding: 14px;");
                __builder.AddMarkupContent(555, "<div style=\"display: flex; justify-content: space-between; align-items: center; margin-bottom: 8px;\"><span style=\"font-size: 11px; font-weight: 700; color: #00d2ff; letter-spacing: 0.5px;\">RECOMMENDED (FASTEST) — WINDOWS PACKAGE MANAGER</span>\n                        <span style=\"font-size: 10px; background: rgba(0, 210, 255, 0.15); color: #00d2ff; padding: 2px 6px; border-radius: 4px;\">1-Click</span></div>\n                    ");
                __builder.AddMarkupContent(556, "<div style=\"font-size: 12px; color: #94a3b8; margin-bottom: 10px;\">\n                        Open PowerShell or Windows Terminal and run:\n                    </div>\n                    ");
                __builder.OpenElement(557, "div");
                __builder.AddAttribute(558, "style", "display: flex; gap: 8px; align-items: center;");
                __builder.OpenElement(559, "div");
                // The command box's inline "background: #0c0e12" is listed in the light theme's
                // popup rule, which turns it into a light box with dark text.
                __builder.AddAttribute(560, "style", "flex: 1; display: flex; align-items: center; background: #0c0e12; border: 1px solid #2d323e; border-radius: 6px; padding: 8px 12px; font-family: monospace; color: #38bdf8; font-size: 13px; word-break: break-all;");
                // The command text comes from FFmpegService.GetWingetCommand rather than being
                // fixed markup, so the copy button below and this display can share one source.
                __builder.AddContent(561, FFmpegService.GetWingetCommand());
                __builder.CloseElement();
                __builder.AddMarkupContent(562, "\n                        ");
                __builder.OpenElement(563, "button");
                __builder.AddAttribute(564, "class", "elnotia-btn-primary");
                __builder.AddAttribute(565, "style", "padding: 8px 16px; font-size: 12px; white-space: nowrap;");
#pragma warning disable BL0007
                __builder.AddAttribute(566, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyWingetCommand));
#pragma warning restore BL0007
                // The label switches to "✓ Copied!" whenever CopiedWinget is true, independently
                // of CopiedUrlTarget used in the share modal.
                __builder.AddContent(567, CopiedWinget ? "✓ Copied!" : "Copy Command");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(568, "\n                    ");
                __builder.OpenElement(569, "div");
                __builder.AddAttribute(570, "style", "margin-top: 10px; display: flex; justify-content: flex-end;");
                __builder.OpenElement(571, "button");
                __builder.AddAttribute(572, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(573, "style", "font-size: 11px; padding: 4px 10px;");
#pragma warning disable BL0007
                // The launch button calls LaunchPowerShellWinget, the alternative to copying the
                // command and running it by hand.
                __builder.AddAttribute(574, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchPowerShellWinget));
#pragma warning restore BL0007
                __builder.AddAttribute(575, "title", "Launch a PowerShell window with the winget install command");
                __builder.AddMarkupContent(576, "\n                            ⚡ Open PowerShell with Command\n                        ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                // Alternative Box (Choco & Scoop), then Manual Box
                __builder.AddMarkupContent(577, "\n\n                \n                ");
                // The Chocolatey and Scoop commands are fixed markup with no copy buttons, unlike
                // the winget command taken from FFmpegService.
                __builder.AddMarkupContent(578, "<div style=\"background: #12141a; border: 1px solid #232731; border-radius: 8px; padding: 12px;\"><div style=\"font-size: 11px; font-weight: 700; color: #94a3b8; letter-spacing: 0.5px; margin-bottom: 6px;\">\n                        ALTERNATIVE PACKAGE MANAGERS\n                    </div>\n                    <div style=\"display: flex; gap: 12px; font-size: 12px; color: #cbd5e1; font-family: monospace;\"><span style=\"background: #0c0e12; padding: 4px 8px; border-radius: 4px; border: 1px solid #1f232c;\">choco install ffmpeg</span>\n                        <span style=\"background: #0c0e12; padding: 4px 8px; border-radius: 4px; border: 1px solid #1f232c;\">scoop install ffmpeg</span></div></div>\n\n                \n                ");
                __builder.OpenElement(579, "div");
                __builder.AddAttribute(580, "style", "background: #12141a; border: 1px solid #232731; border-radius: 8px; padding: 12px;");
                __builder.OpenElement(581, "div");
                __builder.AddAttribute(582, "style", "display: flex; justify-content: space-between; align-items: center;");
                __builder.AddMarkupContent(583, "<div><div style=\"font-size: 11px; font-weight: 700; color: #94a3b8; letter-spacing: 0.5px; margin-bottom: 4px;\">\n                                MANUAL DOWNLOAD\n                            </div>\n                            <div style=\"font-size: 11px; color: #64748b;\">\n                                Download FFmpeg build and extract ffmpeg.exe into your system PATH or Elnotia's install folder.\n                            </div></div>\n                        ");
                __builder.OpenElement(584, "button");
                __builder.AddAttribute(585, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(586, "style", "padding: 6px 12px; font-size: 11px; white-space: nowrap;");
#pragma warning disable BL0007
                // The manual download button opens the public FFmpeg download page through
                // OpenInBrowser, the same helper used for the stream links.
                __builder.AddAttribute(587, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenInBrowser("https://ffmpeg.org/download.html"); return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(588, "\n                            ffmpeg.org ↗\n                        ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.CloseElement(); // Close flex column container

                // The result box appears whenever FFmpegCheckResult is set. Text starting with "✓"
                // gets green styling and any other text gets red, so "✓ FFmpeg found" shows green
                // and "Not found" shows red.
                if (FFmpegCheckResult != null)
                {
                    __builder.OpenElement(589, "div");
                    __builder.AddAttribute(590, "style", "margin-top: 14px; padding: 8px 12px; border-radius: 6px; font-size: 12px; " + (FFmpegCheckResult.StartsWith("✓") ? "background: rgba(34, 197, 94, 0.15); color: #4ade80; border: 1px solid #22c55e;" : "background: rgba(239, 68, 68, 0.15); color: #f87171; border: 1px solid #ef4444;"));
                    __builder.AddContent(591, FFmpegCheckResult);
                    __builder.CloseElement();
                }

                __builder.OpenElement(592, "div");
                __builder.AddAttribute(593, "style", "margin-top: 20px; display: flex; justify-content: space-between; align-items: center;");
                __builder.OpenElement(594, "button");
                __builder.AddAttribute(595, "class", "elnotia-btn-primary");
                __builder.AddAttribute(596, "style", "background: #10b981; border-color: #10b981; padding: 8px 18px; font-size: 12px; display: flex; align-items: center; gap: 6px;");
#pragma warning disable BL0007
                // Check Again calls CheckFFmpegStatus and leaves the modal open, so its outcome
                // appears in the result box above on the next render.
                __builder.AddAttribute(597, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckFFmpegStatus));
#pragma warning restore BL0007
                __builder.AddMarkupContent(598, "<span>🔍 Check Again</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(599, "\n                ");
                __builder.OpenElement(600, "button");
                __builder.AddAttribute(601, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(602, "style", "padding: 8px 16px; font-size: 12px;");
#pragma warning disable BL0007
                __builder.AddAttribute(603, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowFFmpegModal = false; return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(604, "\n                    Dismiss\n                ");
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.CloseElement(); // card
                __builder.CloseElement(); // backdrop
            }

            // Add Card Menu ---------------------------------------------------
            if (ShowAddCardMenu)
            {
                // The add-card panel renders above the console grid and sticks below the top bar
                // while the page scrolls. Its z-index of 99 keeps it under the modal overlays at
                // 999 and 1000.
                __builder.OpenElement(605, "div");
                // The panel's inline "background: #181b22" is matched by the light theme's modal
                // rule, so the panel turns white under light themes.
                __builder.AddAttribute(606, "style", "background: #181b22; border-bottom: 2px solid #2d323e; padding: 16px 28px; box-shadow: 0 8px 24px rgba(0,0,0,0.6); position: sticky; top: 61px; z-index: 99;");

                __builder.OpenElement(607, "div");
                __builder.AddAttribute(608, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 12px;");
                __builder.AddMarkupContent(609, "<span style=\"font-weight: 700; font-size: 13px; color: #cbd5e1; letter-spacing: 0.5px;\">CUSTOMIZE CONSOLE CARDS & LAYOUT</span>\n            ");
                
                __builder.OpenElement(610, "div");
                __builder.AddAttribute(611, "style", "display: flex; gap: 8px;");
                
                // Plugin Manager Button
                __builder.OpenElement(612, "button");
                __builder.AddAttribute(613, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(614, "style", "padding: 4px 12px; font-size: 11px; background: rgba(139, 92, 246, 0.15); border: 1px solid rgba(139, 92, 246, 0.45); color: #c084fc; display: flex; align-items: center; gap: 6px;");
#pragma warning disable BL0007
                // One handler both opens the plugin manager and closes this panel, so the panel
                // and the modal do not show together when the manager is reached from here.
                __builder.AddAttribute(615, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowPluginsModal = true; ShowAddCardMenu = false; return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(616, "title", "Open Plugin Manager");
                __builder.AddMarkupContent(617, "\n                    🔌 Plugin Manager\n                ");
                __builder.CloseElement();

                __builder.AddMarkupContent(618, "\n                ");
                __builder.OpenElement(619, "button");
                __builder.AddAttribute(620, "class", "elnotia-btn-secondary");
                __builder.AddAttribute(621, "style", "padding: 4px 10px; font-size: 11px;");
#pragma warning disable BL0007
                // Reset is handled entirely by ResetLayoutToDefault. The column count, presets and
                // names below reread ConsoleColumns and the profile on the next render.
                __builder.AddAttribute(622, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetLayoutToDefault));
#pragma warning restore BL0007
                __builder.AddContent(623, "Reset to Default");
                __builder.CloseElement();
                __builder.AddMarkupContent(624, "\n                ");
                __builder.OpenElement(625, "button");
                __builder.AddAttribute(626, "class", "elnotia-dots-btn");
#pragma warning disable BL0007
                __builder.AddAttribute(627, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowAddCardMenu = false; return; }));
#pragma warning restore BL0007
                __builder.AddMarkupContent(628, "✕");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                // 1. Standard Console Cards
                __builder.AddMarkupContent(629, "\n        \n        ");
                __builder.AddMarkupContent(630, "<div style=\"font-size: 11px; font-weight: 700; color: #94a3b8; text-transform: uppercase; margin-bottom: 6px;\">Station Console Cards</div>\n        ");
                __builder.OpenElement(631, "div");
                __builder.AddAttribute(632, "style", "display: flex; gap: 8px; flex-wrap: wrap; margin-bottom: 16px;");
                
                // Cards are split by key prefix: keys not starting with "card-plugin-" are
                // standard cards, and the loop after the heading takes the rest. A card is offered
                // only when no column already holds its key. If "card-station-settings" sits in
                // any column, no add button is shown for it.
                foreach (var kvp in AllAvailableCards.Where(k => !k.Key.StartsWith("card-plugin-")))
                {
                    if (!ConsoleColumns.Any(col => col.Contains(kvp.Key)))
                    {
                        __builder.OpenElement(633, "button");
                        __builder.AddAttribute(634, "class", "pill-option");
                        // These buttons carry the inline "background: #252830" that the light
                        // theme's layout pill rule targets, so they switch to a light pill with
                        // accent text.
                        __builder.AddAttribute(635, "style", "background: #252830; border-color: #3b4150; color: #00d2ff;");
#pragma warning disable BL0007
                        // kvp is captured per iteration, so each button adds its own key through
                        // AddCard.
                        __builder.AddAttribute(636, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AddCard(kvp.Key); return; }));
#pragma warning restore BL0007
                        __builder.AddMarkupContent(637, "\n                        + Add ");
                        __builder.AddContent(638, kvp.Value);
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();

                // 2. Plugin & Extension Cards
                __builder.AddMarkupContent(639, "\n\n        \n        ");
                __builder.AddMarkupContent(640, "<div style=\"font-size: 11px; font-weight: 700; color: #c084fc; text-transform: uppercase; margin-bottom: 6px; display: flex; align-items: center; gap: 6px;\"><span>🔌 Plugin & Extension Cards</span>\n            <span style=\"font-size: 10px; padding: 1px 6px; border-radius: 8px; background: rgba(139, 92, 246, 0.15); color: #c084fc;\">Interactive Controls</span></div>\n        ");
                __builder.OpenElement(641, "div");
                __builder.AddAttribute(642, "style", "display: flex; gap: 8px; flex-wrap: wrap;");
                
                // Plugin cards use the same "not already in a column" test, so a plugin card
                // placed on the grid drops out of this row.
                foreach (var kvp in AllAvailableCards.Where(k => k.Key.StartsWith("card-plugin-")))
                {
                    if (!ConsoleColumns.Any(col => col.Contains(kvp.Key)))
                    {
                        __builder.OpenElement(643, "button");
                        __builder.AddAttribute(644, "class", "pill-option");
                        // This inline background is the exact string matched by the light theme's
                        // violet pill rule, so plugin buttons keep a distinct tint under light
                        // themes.
                        __builder.AddAttribute(645, "style", "background: rgba(139, 92, 246, 0.12); border-color: rgba(139, 92, 246, 0.35); color: #c084fc; display: flex; align-items: center; gap: 6px;");
#pragma warning disable BL0007
                        __builder.AddAttribute(646, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AddCard(kvp.Key); return; }));
#pragma warning restore BL0007
                        __builder.OpenElement(647, "span");
                        __builder.AddContent(648, "+ Add ");
                        __builder.AddContent(649, kvp.Value);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }

                // The "all cards displayed" note goes inside the plugin card row and appears only
                // when GetHiddenCardsCount returns zero.
                if (GetHiddenCardsCount() == 0)
                {
                    __builder.AddMarkupContent(650, "<span style=\"color: #6b7280; font-size: 12px; align-self: center;\">All available cards are currently displayed. Drag them to arrange or click ✕ on any card header to remove.</span>");
                }
                __builder.CloseElement();

                // 3. Advanced Custom Columns Configuration
                __builder.AddMarkupContent(651, "\n\n        \n        ");
                __builder.OpenElement(652, "div");
                __builder.AddAttribute(653, "style", "margin-top: 16px; padding-top: 14px; border-top: 1px solid #282e39;");
                
                __builder.OpenElement(654, "div");
                __builder.AddAttribute(655, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 10px; flex-wrap: wrap; gap: 8px;");
                
                __builder.OpenElement(656, "div");
                __builder.AddAttribute(657, "style", "display: flex; align-items: center; gap: 8px;");
                __builder.AddMarkupContent(658, "<span style=\"font-weight: 700; font-size: 12px; color: #94a3b8; letter-spacing: 0.5px; text-transform: uppercase;\">Console Columns &amp; Display Width</span>\n                    ");
                __builder.OpenElement(659, "span");
                __builder.AddAttribute(660, "style", "font-size: 10px; background: rgba(0, 210, 255, 0.15); color: #00d2ff; padding: 2px 7px; border-radius: 4px; font-weight: 700;");
                __builder.AddMarkupContent(661, "\n                        📺 ");
                // The badge counts ConsoleColumns directly. With four columns it reads "📺 4
                // Columns Active", and the number between the buttons below shows the same value.
                __builder.AddContent(662, ConsoleColumns.Count);
                __builder.AddMarkupContent(663, " Columns Active\n                    ");
                __builder.CloseElement();
                __builder.CloseElement();
                
                // Manual Column Add/Remove Toggles
                __builder.AddMarkupContent(664, "\n                \n                ");
                __builder.OpenElement(665, "div");
                __builder.AddAttribute(666, "style", "display: flex; align-items: center; gap: 6px;");
                __builder.AddMarkupContent(667, "<span style=\"font-size: 11px; color: #64748b;\">Columns:</span>\n                    ");
                __builder.OpenElement(668, "button");
                __builder.AddAttribute(669, "class", "elnotia-dots-btn");
                // The style, disabled state and cursor all use the same two-column minimum. With
                // three or more columns the button is red and enabled. At two it turns grey with a
                // not-allowed cursor, and the disabled attribute keeps clicks from reaching
                // RemoveLastColumn.
                __builder.AddAttribute(670, "style", "padding: 2px 8px; font-size: 11px; font-weight: 700; color: " + (ConsoleColumns.Count > 2 ? "#ef4444" : "#475569") + "; border: 1px solid " + (ConsoleColumns.Count > 2 ? "rgba(239, 68, 68, 0.4)" : "#1e293b") + "; cursor: " + (ConsoleColumns.Count > 2 ? "pointer" : "not-allowed") + ";");
                __builder.AddAttribute(671, "disabled", ConsoleColumns.Count <= 2);
#pragma warning disable BL0007
                // RemoveLastColumn is bound as a method group, so the page re-renders after it and
                // the count, presets and grid all reflect the new column list.
                __builder.AddAttribute(672, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLastColumn));
#pragma warning restore BL0007
                __builder.AddAttribute(673, "title", "Remove column (minimum 2 columns)");
                __builder.AddMarkupContent(674, "\n                        − Remove Column\n                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(675, "\n                    ");
                __builder.OpenElement(676, "span");
                __builder.AddAttribute(677, "style", "font-family: monospace; font-size: 12px; font-weight: 700; color: #fff; min-width: 24px; text-align: center;");
                __builder.AddContent(678, ConsoleColumns.Count);
                __builder.CloseElement();
                __builder.AddMarkupContent(679, "\n                    ");
                __builder.OpenElement(680, "button");
                __builder.AddAttribute(681, "class", "elnotia-btn-primary");
                __builder.AddAttribute(682, "style", "padding: 2px 8px; font-size: 11px; font-weight: 700;");
#pragma warning disable BL0007
                // AddColumn is bound the same way. A new column shows up in the grid loop, the
                // name inputs and the count on the next render.
                __builder.AddAttribute(683, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddColumn));
#pragma warning restore BL0007
                __builder.AddAttribute(684, "title", "Add a new column (ideal for ultra-widescreen monitors)");
                __builder.AddMarkupContent(685, "\n                        + Add Column\n                    ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                // Square/Rectangular Ratio Presets
                __builder.AddMarkupContent(686, "\n\n            \n            ");
                __builder.OpenElement(687, "div");
                __builder.AddAttribute(688, "style", "display: flex; gap: 6px; flex-wrap: wrap; align-items: center; margin-bottom: 8px;");
                __builder.AddMarkupContent(689, "<span style=\"font-size: 10px; color: #64748b; font-weight: 700; text-transform: uppercase; margin-right: 4px;\">Presets:</span>\n                ");
                
                // 2 Columns
                __builder.OpenElement(690, "button");
                // A preset lights up only when the column count matches it. The two 3-column
                // presets also require a specific layout mode, so with three columns in WideLeft
                // mode neither is active, and the proportions row below shows the mode instead.
                __builder.AddAttribute(691, "class", "pill-option " + (ConsoleColumns.Count == 2 ? "active" : ""));
#pragma warning disable BL0007
                __builder.AddAttribute(692, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetColumnCount(2); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(693, "title", "Two equal columns (50% / 50%) for compact or dual views");
                __builder.AddMarkupContent(694, "\n                    🔲 2 Columns (Dual)\n                ");
                __builder.CloseElement();

                __builder.AddMarkupContent(695, "\n                ");
                
                // 3 Columns - Studio Mode
                __builder.OpenElement(696, "button");
                __builder.AddAttribute(697, "class", "pill-option " + (ConsoleColumns.Count == 3 && ProfileManager.CurrentProfile.ColumnLayoutMode == "Studio" ? "active" : ""));
#pragma warning disable BL0007
                // Both calls run in one handler, count first and then mode, and the page
                // re-renders once after both have finished.
                __builder.AddAttribute(698, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetColumnCount(3); SetColumnLayoutMode("Studio"); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(699, "title", "Classic 3-column radio studio console (310px - 1fr - 340px)");
                __builder.AddMarkupContent(700, "\n                    📻 3 Columns (Studio)\n                ");
                __builder.CloseElement();

                __builder.AddMarkupContent(701, "\n                ");
                
                // 3 Columns - Equal Mode
                __builder.OpenElement(702, "button");
                __builder.AddAttribute(703, "class", "pill-option " + (ConsoleColumns.Count == 3 && ProfileManager.CurrentProfile.ColumnLayoutMode == "Equal" ? "active" : ""));
#pragma warning disable BL0007
                __builder.AddAttribute(704, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetColumnCount(3); SetColumnLayoutMode("Equal"); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(705, "title", "Three balanced columns (1:1:1)");
                __builder.AddMarkupContent(706, "\n                    ⚖️ 3 Columns (Equal)\n                ");
                __builder.CloseElement();

                __builder.AddMarkupContent(707, "\n                ");
                
                // 4 Columns (Ultrawide Monitor ready)
                __builder.OpenElement(708, "button");
                __builder.AddAttribute(709, "class", "pill-option " + (ConsoleColumns.Count == 4 ? "active" : ""));
#pragma warning disable BL0007
                __builder.AddAttribute(710, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetColumnCount(4); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(711, "title", "4 Columns for 21:9 Widescreen & Ultrawide displays");
                __builder.AddMarkupContent(712, "\n                    🖥️ 4 Columns (Ultrawide)\n                ");
                __builder.CloseElement();

                __builder.AddMarkupContent(713, "\n                ");
                
                // 5 Columns (Super Ultrawide Monitor ready)
                __builder.OpenElement(714, "button");
                __builder.AddAttribute(715, "class", "pill-option " + (ConsoleColumns.Count == 5 ? "active" : ""));
#pragma warning disable BL0007
                __builder.AddAttribute(716, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetColumnCount(5); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(717, "title", "5 Columns for 34\" or 38\" Ultrawide monitors");
                __builder.AddMarkupContent(722, "\n                    🌐 5 Columns (Panoramic)\n                ");
                __builder.CloseElement();

                // 6 Columns (49-inch Super Ultrawide ready)
                __builder.AddMarkupContent(723, "\n                ");
                __builder.OpenElement(724, "button");
                // The test is ">=", so any count from six upward highlights this preset. Seven
                // columns, reached with + Add Column, still mark it active.
                __builder.AddAttribute(725, "class", "pill-option " + (ConsoleColumns.Count >= 6 ? "active" : ""));
#pragma warning disable BL0007
                __builder.AddAttribute(726, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetColumnCount(6); return; }));
#pragma warning restore BL0007
                __builder.AddAttribute(727, "title", "6 Columns for 49\" 32:9 Super Ultrawide monitors");
                __builder.AddMarkupContent(732, "\n                    🚀 6 Columns (Super Ultrawide)\n                ");
                __builder.CloseElement();
                
                __builder.CloseElement();

                // Specialized 3-column width proportions pill toggles ------------
                if (ConsoleColumns.Count == 3)
                {
                    // The proportions row exists only at exactly three columns. Its buttons
                    // compare the layout mode by exact string, so each label matches one of the
                    // names passed to SetColumnLayoutMode below.
                    __builder.OpenElement(733, "div");
                    __builder.AddAttribute(734, "style", "display: flex; gap: 6px; flex-wrap: wrap; align-items: center; margin-top: 6px; padding-top: 6px; border-top: 1px dashed rgba(255,255,255,0.06);");
                    __builder.AddMarkupContent(735, "<span style=\"font-size: 10px; color: #64748b; font-weight: 700; text-transform: uppercase; margin-right: 4px;\">3-Col Proportions:</span>\n                    ");

                    // Studio classic layout
                    __builder.OpenElement(736, "button");
                    __builder.AddAttribute(737, "class", "pill-option " + (ProfileManager.CurrentProfile.ColumnLayoutMode == "Studio" ? "active" : ""));
#pragma warning disable BL0007
                    // These lambdas return SetColumnLayoutMode's result directly instead of the
                    // block-and-return form used elsewhere. The receiver-bound callback re-renders
                    // the same way in both forms.
                    __builder.AddAttribute(738, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnLayoutMode("Studio")));
#pragma warning restore BL0007
                    __builder.AddAttribute(739, "title", "Little, Big, Little (310px - 1fr - 340px) - Classic Studio Layout");
                    __builder.AddMarkupContent(740, "\n                        📻 Little-Big-Little\n                    ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(741, "\n                    ");

                    // Wide Left Layout
                    __builder.OpenElement(742, "button");
                    __builder.AddAttribute(743, "class", "pill-option " + (ProfileManager.CurrentProfile.ColumnLayoutMode == "WideLeft" ? "active" : ""));
#pragma warning disable BL0007
                    __builder.AddAttribute(744, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnLayoutMode("WideLeft")));
#pragma warning restore BL0007
                    __builder.AddAttribute(745, "title", "Expanded left sidebar (420px - 1fr - 310px)");
                    __builder.AddMarkupContent(746, "\n                        ⬅️ Wide Left\n                    ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(747, "\n                    ");

                    // Wide Right Layout
                    __builder.OpenElement(748, "button");
                    __builder.AddAttribute(749, "class", "pill-option " + (ProfileManager.CurrentProfile.ColumnLayoutMode == "WideRight" ? "active" : ""));
#pragma warning disable BL0007
                    __builder.AddAttribute(750, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnLayoutMode("WideRight")));
#pragma warning restore BL0007
                    __builder.AddAttribute(751, "title", "Expanded right console (310px - 1fr - 440px)");
                    __builder.AddMarkupContent(752, "\n                        ➡️ Wide Right\n                    ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(753, "\n                    ");

                    // Center Stage Layout
                    __builder.OpenElement(754, "button");
                    __builder.AddAttribute(755, "class", "pill-option " + (ProfileManager.CurrentProfile.ColumnLayoutMode == "CenterStage" ? "active" : ""));
#pragma warning disable BL0007
                    __builder.AddAttribute(756, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnLayoutMode("CenterStage")));
#pragma warning restore BL0007
                    __builder.AddAttribute(757, "title", "Center Stage (260px - 1fr - 280px)");
                    __builder.AddMarkupContent(758, "\n                        🎯 Center Stage\n                    ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(759, "\n                    ");

                    // Custom Sliders Mode
                    __builder.OpenElement(760, "button");
                    __builder.AddAttribute(761, "class", "pill-option " + (ProfileManager.CurrentProfile.ColumnLayoutMode == "Custom" ? "active" : ""));
#pragma warning disable BL0007
                    __builder.AddAttribute(762, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnLayoutMode("Custom")));
#pragma warning restore BL0007
                    __builder.AddAttribute(763, "title", "Custom pixel sliders");
                    __builder.AddMarkupContent(764, "\n                        🎛️ Custom Sliders\n                    ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // Custom sliders inputs when Custom mode selected -----------------
                if (ConsoleColumns.Count == 3 && ProfileManager.CurrentProfile.ColumnLayoutMode == "Custom")
                {
                    // The custom width sliders appear only when both conditions hold: three
                    // columns and the "Custom" layout mode. Switching to any other mode or count
                    // removes them on the next render.
                    __builder.OpenElement(765, "div");
                    __builder.AddAttribute(766, "style", "display: flex; gap: 24px; margin-top: 10px; background: #12141a; border: 1px solid #232731; border-radius: 10px; padding: 10px 16px; align-items: center;");
                    
                    __builder.OpenElement(767, "div");
                    __builder.AddAttribute(768, "style", "flex: 1;");
                    __builder.OpenElement(769, "div");
                    __builder.AddAttribute(770, "style", "display: flex; justify-content: space-between; font-size: 11px; margin-bottom: 4px;");
                    __builder.AddMarkupContent(771, "<span style=\"color: #94a3b8; font-weight: 600;\">Left Column Width:</span>\n                            ");
                    __builder.OpenElement(772, "span");
                    __builder.AddAttribute(773, "style", "color: #00d2ff; font-weight: 700; font-family: monospace;");
                    __builder.AddContent(774, ProfileManager.CurrentProfile.CustomLeftWidth);
                    __builder.AddContent(775, "px");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(776, "\n                        ");
                    __builder.OpenElement(777, "input");
                    __builder.AddAttribute(778, "type", "range");
                    // The slider runs from 200 to 550 in steps of 10. The pixel label beside it
                    // reads the profile value, so it updates after each input event's re-render.
                    __builder.AddAttribute(779, "min", "200");
                    __builder.AddAttribute(780, "max", "550");
                    __builder.AddAttribute(781, "step", "10");
                    __builder.AddAttribute(782, "style", "width: 100%; cursor: pointer;");
                    __builder.AddAttribute(783, "value", ProfileManager.CurrentProfile.CustomLeftWidth);
#pragma warning disable BL0007
                    // oninput fires on every slider movement, not only on release, so
                    // OnCustomWidthChanged is called repeatedly while dragging. The left slider
                    // sends its new value with the current right width: dragging to 400 with a
                    // right width of 340 calls OnCustomWidthChanged(400, 340). A null value falls
                    // back to 320.
                    __builder.AddAttribute(784, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnCustomWidthChanged(int.Parse(e.Value?.ToString() ?? "320"), ProfileManager.CurrentProfile.CustomRightWidth)));
#pragma warning restore BL0007
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.AddMarkupContent(785, "\n\n                    ");
                    
                    __builder.OpenElement(786, "div");
                    __builder.AddAttribute(787, "style", "flex: 1;");
                    __builder.OpenElement(788, "div");
                    __builder.AddAttribute(789, "style", "display: flex; justify-content: space-between; font-size: 11px; margin-bottom: 4px;");
                    __builder.AddMarkupContent(790, "<span style=\"color: #94a3b8; font-weight: 600;\">Right Column Width:</span>\n                            ");
                    __builder.OpenElement(791, "span");
                    __builder.AddAttribute(792, "style", "color: #00d2ff; font-weight: 700; font-family: monospace;");
                    __builder.AddContent(793, ProfileManager.CurrentProfile.CustomRightWidth);
                    __builder.AddContent(794, "px");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(795, "\n                        ");
                    __builder.OpenElement(796, "input");
                    __builder.AddAttribute(797, "type", "range");
                    __builder.AddAttribute(798, "min", "200");
                    __builder.AddAttribute(799, "max", "550");
                    __builder.AddAttribute(800, "step", "10");
                    __builder.AddAttribute(801, "style", "width: 100%; cursor: pointer;");
                    __builder.AddAttribute(802, "value", ProfileManager.CurrentProfile.CustomRightWidth);
#pragma warning disable BL0007
                    // The right slider mirrors the left one. It sends the current left width with
                    // its own parsed value, so dragging it to 300 with a left width of 320 calls
                    // OnCustomWidthChanged(320, 300). A null value falls back to 340.
                    __builder.AddAttribute(803, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnCustomWidthChanged(ProfileManager.CurrentProfile.CustomLeftWidth, int.Parse(e.Value?.ToString() ?? "340"))));
#pragma warning restore BL0007
                    __builder.CloseElement();
                    __builder.CloseElement();
                    
                    __builder.CloseElement(); // Close inner row flex panel
                }

                // Dynamic specific names inputs for configured columns -----------
                __builder.OpenElement(804, "div");
                __builder.AddAttribute(805, "style", "margin-top: 10px; padding-top: 10px; border-top: 1px dashed rgba(255,255,255,0.06);");
                __builder.AddMarkupContent(806, "<div style=\"display: flex; justify-content: space-between; align-items: center; margin-bottom: 6px;\"><span style=\"font-size: 10px; color: #94a3b8; font-weight: 700; text-transform: uppercase; letter-spacing: 0.5px;\">Custom Column Names</span>\n                    <span style=\"font-size: 10px; color: #64748b;\">(Click column header or edit below)</span></div>\n                ");
                __builder.OpenElement(807, "div");
                __builder.AddAttribute(808, "style", "display: flex; gap: 8px; flex-wrap: wrap; align-items: center;");
                // One name input is rendered per column, in grid order, so the inputs line up with
                // the column headers in the console grid below.
                for (int i = 0; i < ConsoleColumns.Count; i++)
                {
                    // The loop index is copied because a for-loop variable is shared by every
                    // closure. Without the copy, each onchange would read i after the loop ends,
                    // which equals the column count and is one past the last valid index.
                    int colIdx = i;
                    __builder.OpenElement(809, "div");
                    __builder.AddAttribute(810, "style", "display: flex; align-items: center; gap: 6px; background: #12141a; border: 1px solid #232731; border-radius: 6px; padding: 3px 8px;");
                    __builder.OpenElement(811, "span");
                    __builder.AddAttribute(812, "style", "font-size: 10px; color: #64748b; font-weight: 700; font-family: monospace;");
                    __builder.AddContent(813, "#");
                    // Labels are 1-based, so column index 0 shows "#1:". The index passed to the
                    // methods stays 0-based.
                    __builder.AddContent(814, colIdx + 1);
                    __builder.AddContent(815, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(816, "\n                            ");
                    __builder.OpenElement(817, "input");
                    __builder.AddAttribute(818, "type", "text");
                    __builder.AddAttribute(819, "class", "elnotia-input");
                    __builder.AddAttribute(820, "style", "width: 110px; padding: 2px 6px; font-size: 11px; height: 22px; border: 1px solid #282f3e;");
                    __builder.AddAttribute(821, "placeholder", GetDefaultColumnName(colIdx));
                    __builder.AddAttribute(822, "value", GetColumnHeaderName(colIdx));
#pragma warning disable BL0007
                    // The committed text, possibly null, goes to SaveColumnName for this column.
                    // Unlike the header editor in the grid, this path leaves _editingColumnIndex
                    // untouched.
                    __builder.AddAttribute(823, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SaveColumnName(colIdx, e.Value?.ToString())));
#pragma warning restore BL0007
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                
                __builder.CloseElement(); // Close add card popup container
            }

            // THE CONSOLE GRID ------------------------------------------------
            __builder.OpenElement(824, "div");
            __builder.AddAttribute(825, "class", "elnotia-console-grid");
            // Column widths come from the single inline style string GetGridColumnStyle returns.
            // The count and layout mode chosen in the panel reach the grid's widths only through
            // that string.
            __builder.AddAttribute(826, "style", GetGridColumnStyle());
            
            for (int c = 0; c < ConsoleColumns.Count; c++)
            {
                // As in the names loop, the index is copied so that each column's rename, edit and
                // remove handlers keep their own index instead of the loop's final value.
                var cIndex = c;
                var cardKeys = ConsoleColumns[cIndex];
                // Column ids follow the index, so the first column is "col-0". The same string
                // keys the column body and, with a prefix, its wrapper.
                var colId = $"col-{cIndex}";
                var colName = GetColumnHeaderName(cIndex);

                __builder.OpenElement(827, "div");
                __builder.AddAttribute(828, "class", "elnotia-column-wrapper");
                __builder.AddAttribute(829, "style", "display: flex; flex-direction: column; min-width: 0;");
                // Keys tie each wrapper to its column index, so Blazor matches elements by
                // identity across renders instead of by position alone. The second column's
                // wrapper is keyed "wrapper-col-1".
                __builder.SetKey("wrapper-" + colId);

                // Premium Column Header
                __builder.OpenElement(830, "div");
                // The header's inline "color: #64748b" is one of the muted colors the light theme
                // remaps to a darker slate, which keeps headers readable on light backgrounds.
                __builder.AddAttribute(831, "style", "display: flex; justify-content: space-between; align-items: center; padding: 2px 4px 6px 4px; margin-bottom: 8px; font-size: 10px; color: #64748b; font-weight: 700; text-transform: uppercase; letter-spacing: 0.5px; border-bottom: 1px solid rgba(255,255,255,0.04);");
                
                __builder.OpenElement(832, "div");
                __builder.AddAttribute(833, "style", "display: flex; align-items: center; gap: 6px; flex: 1; min-width: 0;");
                
                // Only the column whose index equals _editingColumnIndex shows an input. A single
                // field holds that index, so at most one column is renamed at a time. The value -1
                // matches no column index and means none is being edited.
                if (_editingColumnIndex == cIndex)
                {
                    __builder.OpenElement(834, "input");
                    __builder.AddAttribute(835, "type", "text");
                    __builder.AddAttribute(836, "class", "elnotia-input");
                    __builder.AddAttribute(837, "style", "padding: 1px 6px; font-size: 10px; height: 20px; width: 130px; font-weight: 700; text-transform: none; color: #fff; background: #0f1218; border: 1px solid #00d2ff; border-radius: 4px;");
                    __builder.AddAttribute(838, "value", colName);
#pragma warning disable BL0007
                    // A committed change saves the name through SaveColumnName and leaves edit
                    // mode. The blur handler and the Enter or Escape keys only reset the index,
                    // and saving happens only in this change handler.
                    __builder.AddAttribute(839, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { SaveColumnName(cIndex, e.Value?.ToString()); _editingColumnIndex = -1; }));
                    __builder.AddAttribute(840, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingColumnIndex = -1; }));
                    // Every key press reaches this handler. Because the callback has the page as
                    // receiver, any key triggers a re-render, even one that is neither Enter nor
                    // Escape.
                    __builder.AddAttribute(841, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => { if (e.Key == "Enter" || e.Key == "Escape") _editingColumnIndex = -1; }));
#pragma warning restore BL0007
                    __builder.AddAttribute(842, "autofocus");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(843, "span");
                    __builder.AddAttribute(844, "style", "cursor: pointer; display: inline-flex; align-items: center; gap: 4px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
#pragma warning disable BL0007
                    // Clicking the name enters edit mode for this column. If another column was
                    // being edited, it switches back to plain text, since only one index is
                    // stored.
                    __builder.AddAttribute(845, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editingColumnIndex = cIndex; }));
#pragma warning restore BL0007
                    __builder.AddAttribute(846, "title", "Click to rename column");
                    __builder.OpenElement(847, "span");
                    __builder.AddAttribute(848, "style", "color: #cbd5e1; font-weight: 700;");
                    __builder.AddContent(849, colName);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(850, "\n                            ");
                    __builder.OpenElement(851, "span");
                    __builder.AddAttribute(852, "style", "color: #64748b; font-size: 9px; font-weight: 500;");
                    __builder.AddContent(853, "(");
                    // The count in parentheses is the number of card keys in this column, so a
                    // column holding four cards shows "(4)".
                    __builder.AddContent(854, cardKeys.Count);
                    __builder.AddContent(855, ")");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(856, "\n                            ");
                    __builder.AddMarkupContent(857, "<span style=\"color: #475569; font-size: 10px; opacity: 0.7;\" title=\"Rename column\">✎</span>");
                    __builder.CloseElement();
                }
                __builder.CloseElement();

                // The per-column ✕ appears only above two columns, the same minimum the Remove
                // Column button in the panel enforces. At two columns neither control allows
                // removal.
                if (ConsoleColumns.Count > 2)
                {
                    __builder.OpenElement(858, "button");
                    __builder.AddAttribute(859, "class", "elnotia-dots-btn");
                    __builder.AddAttribute(860, "style", "padding: 1px 4px; font-size: 9px; color: #ef4444;");
#pragma warning disable BL0007
                    __builder.AddAttribute(861, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSpecificColumn(cIndex)));
#pragma warning restore BL0007
                    __builder.AddAttribute(862, "title", "Remove this column (cards will move to adjacent column)");
                    __builder.AddMarkupContent(863, "\n                        ✕\n                    ");
                    __builder.CloseElement();
                }
                __builder.CloseElement();

                __builder.AddMarkupContent(864, "\n\n            ");
                __builder.OpenElement(865, "div");
                __builder.AddAttribute(866, "class", "elnotia-column");
                __builder.AddAttribute(867, "id", colId);
                __builder.AddAttribute(868, "style", "flex: 1;");
                __builder.SetKey(colId);
                
                // Render each card of this column as a draggable item
                foreach (var cId in cardKeys)
                {
                    // The item's class adds "is-collapsed" when IsCardCollapsed reports the card
                    // collapsed, and its id is the card key itself, so each item's DOM id equals
                    // its key string.
                    __builder.OpenElement(869, "div");
                    __builder.AddAttribute(870, "class", "elnotia-draggable-item " + (IsCardCollapsed(cId) ? "is-collapsed" : ""));
                    __builder.AddAttribute(871, "id", cId);
                    // Keys let Blazor keep each card's element and the state under it when the
                    // order of cards within a column changes. A card key must not repeat inside
                    // one column, since Blazor rejects duplicate keys among siblings.
                    __builder.SetKey(cId);
                    // RenderCard supplies the card's content for this key. AddContent places it as
                    // the item's only child, and collapsed styling comes from the class on the
                    // item.
                    __builder.AddContent(872, RenderCard(cId));
                    __builder.CloseElement();
                }
                
                __builder.OpenElement(873, "button");
                __builder.AddAttribute(874, "class", "elnotia-no-drag");
                __builder.AddAttribute(875, "style", "background: transparent; border: 1px dashed #2f3442; color: #727988; border-radius: 12px; padding: 10px; font-size: 12px; cursor: pointer; transition: all 0.2s ease; margin-top: 4px;");
#pragma warning disable BL0007
                // Each column's add button only opens the panel and passes no column index. Cards
                // added from the panel go wherever AddCard places them, not necessarily into the
                // column that was clicked.
                __builder.AddAttribute(876, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowAddCardMenu = true; }));
#pragma warning restore BL0007
                __builder.AddContent(877, "+ Add Card");
                __builder.CloseElement();
                
                __builder.CloseElement();
                __builder.CloseElement();
            }
            
            // The grid closes after the last column, and no markup follows it inside this method.
            __builder.CloseElement();
        }
    }
}
