/*
 * Blazor card showing a track's title and artist, with placeholder text when either is unset.
 */
using Microsoft.AspNetCore.Components;

namespace Elnotia.UI.Components
{
    public partial class TrackInfoCard : ComponentBase
    {
        [Parameter]
        public string Title { get; set; } = "Unknown Track";

        [Parameter]
        public string Artist { get; set; } = "Unknown Artist";
    }
}
