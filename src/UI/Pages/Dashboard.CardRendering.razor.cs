/*
 * Draws each dashboard card: a header with its title and collapse and remove buttons, and then,
 * unless collapsed, the body looked up in a table filled once per page instance. The small Ui*
 * helpers each wrap their markup in a region, so they can reuse sequence numbers from 0. Any body
 * can call them any number of times, in loops too, without clashing with the caller's numbers.
 * Range values cross the boundary in the invariant culture.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    /// <summary>
    /// One card of the console grid: a header with the title from AllAvailableCards, the
    /// collapse button and the remove button, then the card's body unless it is collapsed.
    /// </summary>
    private RenderFragment RenderCard(string cardId) => b =>
    {
        bool collapsed = IsCardCollapsed(cardId);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "elnotia-card");
        b.AddAttribute(2, "style", "background: #11151d; border: 1px solid #1f2637; border-radius: 12px; padding: 10px 12px; margin-bottom: 10px; color: #e2e8f0; font-size: 12px;");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "elnotia-card-header");
        // The header's bottom margin is kept only while the body is shown.
        b.AddAttribute(5, "style", "display: flex; align-items: center; gap: 6px; cursor: grab;" + (collapsed ? "" : " margin-bottom: 8px;"));
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "elnotia-card-title");
        b.AddAttribute(8, "style", "flex: 1; font-size: 13px; font-weight: 700;");
        // Falls back to the raw card id when there is no title for it.
        b.AddContent(9, AllAvailableCards.TryGetValue(cardId, out var title) ? title : cardId);
        b.CloseElement();
        b.OpenElement(10, "button");
        b.AddAttribute(11, "class", "elnotia-collapse-btn");
        b.AddAttribute(12, "title", collapsed ? "Expand" : "Collapse");
        // Callbacks are created against this component, so it re-renders after the click.
        b.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => ToggleCardCollapsed(cardId)));
        b.AddContent(14, collapsed ? "▸" : "▾");
        b.CloseElement();
        b.OpenElement(15, "button");
        b.AddAttribute(16, "class", "elnotia-dots-btn");
        b.AddAttribute(17, "title", "Remove card");
        b.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, () => RemoveCard(cardId)));
        b.AddContent(19, "✕");
        b.CloseElement();
        b.CloseElement();
        // A card id with no registered body shows only its header.
        if (!collapsed && CardBodies.TryGetValue(cardId, out var body))
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "elnotia-card-body");
            b.AddAttribute(22, "style", "display: flex; flex-direction: column; gap: 6px;");
            // The body runs in its own region, so its numbers, such as 10 to 22 in the EQ card,
            // cannot clash with the frame's 0 to 22.
            b.OpenRegion(23);
            body(b);
            b.CloseRegion();
            b.CloseElement();
        }
        b.CloseElement();
    };

    /// <summary>
    /// The body of each card key; the pieces that draw them add themselves here.
    /// </summary>
    private Dictionary<string, Action<RenderTreeBuilder>> CardBodies => _cardBodies ??= BuildCardBodies();
    private Dictionary<string, Action<RenderTreeBuilder>>? _cardBodies;

    /// <summary>
    /// The order matters only for repeated keys: the later registration wins.
    /// </summary>
    private Dictionary<string, Action<RenderTreeBuilder>> BuildCardBodies()
    {
        var bodies = new Dictionary<string, Action<RenderTreeBuilder>>();
        AddStationCardBodies(bodies);
        AddPluginCardBodies(bodies);
        AddListenerCardBodies(bodies);
        AddAudioCardBodies(bodies);
        AddNetworkCardBodies(bodies);
        AddShowCardBodies(bodies);
        AddPlayerCardBodies(bodies);
        return bodies;
    }

    // Small building blocks shared by the card bodies. Each opens a region, so its sequence
    // numbers never meet those of the caller.

    private void UiText(RenderTreeBuilder b, object? text, string style = "")
    {
        // Each helper uses its own region number in the caller's sequence, 0 to 6, and restarts at
        // 0 inside it.
        b.OpenRegion(0);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", style);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    private void UiRow(RenderTreeBuilder b, Action<RenderTreeBuilder> content, string style = "")
    {
        b.OpenRegion(1);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display: flex; flex-wrap: wrap; align-items: center; gap: 6px; " + style);
        content(b);
        b.CloseElement();
        b.CloseRegion();
    }

    private void UiButton(RenderTreeBuilder b, string label, EventCallback onClick, string style = "", bool disabled = false, string? id = null)
    {
        b.OpenRegion(2);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "elnotia-btn-secondary");
        b.AddAttribute(2, "style", "padding: 4px 10px; font-size: 11px; border-radius: 6px; cursor: pointer; " + style);
        // Blazor leaves a boolean attribute out when it is false, so enabled buttons carry no
        // disabled attribute.
        b.AddAttribute(3, "disabled", disabled);
        if (id != null) b.AddAttribute(4, "id", id);
        b.AddAttribute(5, "onclick", onClick);
        b.AddContent(6, label);
        b.CloseElement();
        b.CloseRegion();
    }

    private void UiButton(RenderTreeBuilder b, string label, Action onClick, string style = "", bool disabled = false, string? id = null)
        => UiButton(b, label, EventCallback.Factory.Create(this, onClick), style, disabled, id);

    private void UiButton(RenderTreeBuilder b, string label, Func<Task> onClick, string style = "", bool disabled = false, string? id = null)
        => UiButton(b, label, EventCallback.Factory.Create(this, onClick), style, disabled, id);

    private void UiInput(RenderTreeBuilder b, string? value, Action<string> onChange, string placeholder = "", string type = "text", string? id = null)
    {
        b.OpenRegion(3);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "class", "elnotia-input");
        b.AddAttribute(2, "type", type);
        b.AddAttribute(3, "placeholder", placeholder);
        if (id != null) b.AddAttribute(4, "id", id);
        b.AddAttribute(5, "value", value);
        // onchange fires when an edit is committed, not on every keystroke. A null value reaches
        // the handler as an empty string.
        b.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onChange(e.Value?.ToString() ?? "")));
        b.CloseElement();
        b.CloseRegion();
    }

    private void UiCheck(RenderTreeBuilder b, string label, bool value, Action<bool> onChange)
    {
        b.OpenRegion(4);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "style", "display: inline-flex; align-items: center; gap: 4px; cursor: pointer;");
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "checkbox");
        b.AddAttribute(4, "checked", value);
        // A checkbox change carries a bool. Any other value counts as unchecked.
        b.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onChange(e.Value is bool v && v)));
        b.CloseElement();
        b.AddContent(6, label);
        b.CloseElement();
        b.CloseRegion();
    }

    private void UiSelect(RenderTreeBuilder b, string? value, IEnumerable<string> options, Action<string> onChange)
        => UiSelect(b, value, options.Select(o => (o, o)), onChange);

    private void UiSelect(RenderTreeBuilder b, string? value, IEnumerable<(string Value, string Label)> options, Action<string> onChange)
    {
        b.OpenRegion(5);
        b.OpenElement(0, "select");
        b.AddAttribute(1, "class", "elnotia-select");
        b.AddAttribute(2, "value", value);
        b.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onChange(e.Value?.ToString() ?? "")));
        foreach (var (optionValue, optionLabel) in options)
        {
            // Each option reuses sequence numbers 4 to 6; repeats in a loop are expected.
            b.OpenElement(4, "option");
            b.AddAttribute(5, "value", optionValue);
            b.AddContent(6, optionLabel);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    private void UiRange(RenderTreeBuilder b, double value, double min, double max, double step, Action<double> onChange)
    {
        b.OpenRegion(6);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "type", "range");
        // The invariant culture keeps the decimal point a dot, so 0.5 is not written as "0,5" on a
        // server whose culture uses commas.
        b.AddAttribute(2, "min", min.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.AddAttribute(3, "max", max.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.AddAttribute(4, "step", step.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.AddAttribute(5, "value", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        b.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Fires on every move of the slider. Text that does not parse in the invariant culture
            // is ignored.
            if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) onChange(v);
        }));
        b.CloseElement();
        b.CloseRegion();
    }
}
