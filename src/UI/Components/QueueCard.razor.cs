/*
 * Shows the live song request queue and polls the request controller every two seconds to keep the
 * view current. Each poll copies the queue into a list that rendering then walks. Pending requests
 * get Accept and Decline buttons, and every request gets a dismiss button. Each of these actions
 * calls the controller and then re-reads the queue at once. Disposing the component disposes the
 * polling timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Elnotia.Metadata;
using System.Linq;

namespace Elnotia.UI.Components;

public class QueueCard : ComponentBase, IDisposable
{
    [Inject] private SongRequestController RequestController { get; set; } = null!;

    /// <summary>
    /// Holds a list snapshot, so Any and the foreach in rendering walk the same items without
    /// querying the controller twice.
    /// </summary>
    private IEnumerable<SongRequest> Requests = Array.Empty<SongRequest>();
    private System.Timers.Timer? _timer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "elnotia-card");
        builder.AddMarkupContent(2, "<h4 style=\"color: white; margin-top: 0;\">Song Request Queue</h4>");

        // An empty queue shows a placeholder line instead of an empty list.
        if (!Requests.Any())
        {
            builder.AddMarkupContent(3, "<p style=\"color: #9E9E9E; font-style: italic;\">No pending requests.</p>");
        }
        else
        {
            builder.OpenElement(4, "ul");
            builder.AddAttribute(5, "class", "list-group list-group-flush");
            builder.AddAttribute(6, "style", "background: transparent;");
            foreach (var req in Requests)
            {
                builder.OpenElement(7, "li");
                builder.AddAttribute(8, "class", "list-group-item d-flex justify-content-between align-items-center");
                builder.AddAttribute(9, "style", "background: #242424; border: 1px solid #383838; margin-bottom: 5px; border-radius: 4px; color: white;");

                builder.OpenElement(10, "div");
                builder.OpenElement(11, "strong");
                builder.AddAttribute(12, "style", "font-size: 1.1rem;");
                builder.AddContent(13, req.Query);
                builder.CloseElement();
                builder.AddMarkupContent(14, "\n                        ");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "style", "font-size: 0.8rem; color: #9E9E9E;");
                builder.AddContent(17, "Requested at ");
                // Shown in local time using the current culture's short time pattern, for example
                // 14:05 or 2:05 PM.
                builder.AddContent(18, req.RequestedAt.ToLocalTime().ToString("t"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(19, "\n                    ");

                builder.OpenElement(20, "div");
                builder.OpenElement(21, "span");
                // "Pending" gets a warning badge and "Accepted" a success badge. Any other status,
                // including "Declined", falls through to the danger badge.
                builder.AddAttribute(22, "class", "badge " + (req.Status == "Pending" ? "bg-warning text-dark" : req.Status == "Accepted" ? "bg-success" : "bg-danger") + " me-2");
                builder.AddContent(23, req.Status);
                builder.CloseElement();
                if (req.Status == "Pending")
                {
                    builder.OpenElement(24, "button");
                    builder.AddAttribute(25, "class", "btn btn-sm btn-success me-1");
                    // The C# foreach gives each iteration its own req, so each button acts on the
                    // id of its own row.
                    builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateStatus(req.Id, "Accepted")));
                    builder.AddContent(27, "Accept");
                    builder.CloseElement();
                    builder.AddMarkupContent(28, "\n                            ");
                    builder.OpenElement(29, "button");
                    builder.AddAttribute(30, "class", "btn btn-sm btn-danger me-1");
                    builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateStatus(req.Id, "Declined")));
                    builder.AddContent(32, "Decline");
                    builder.CloseElement();
                }
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "btn btn-sm btn-outline-secondary");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dismiss(req.Id)));
                builder.AddContent(36, "X");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        RefreshQueue();
        _timer = new System.Timers.Timer(2000);
        // Elapsed fires on a thread-pool thread. InvokeAsync moves the refresh onto the renderer's
        // context, and StateHasChanged is needed because a timer tick, unlike a UI event, does not
        // trigger a render by itself.
        _timer.Elapsed += (s, e) =>
        {
            _ = InvokeAsync(() =>
            {
                RefreshQueue();
                StateHasChanged();
            });
        };
        _timer.Start();
    }

    private void RefreshQueue()
    {
        Requests = RequestController.GetLiveQueue().ToList();
    }

    private void UpdateStatus(string id, string status)
    {
        RequestController.UpdateStatus(id, status);
        // Re-reading right after the call lets the re-render that follows the click show the
        // change without waiting up to two seconds for the next tick.
        RefreshQueue();
    }

    private void Dismiss(string id)
    {
        RequestController.RemoveRequest(id);
        RefreshQueue();
    }

    public void Dispose()
    {
        // Disposing the timer stops further polling after the component is removed. The null check
        // covers disposal before OnInitialized ran.
        _timer?.Dispose();
    }
}
