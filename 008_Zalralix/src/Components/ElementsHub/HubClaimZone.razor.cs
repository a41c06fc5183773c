using Microsoft.AspNetCore.Components;
using Zalralix.Services;

namespace Zalralix.Components.ElementsHub
{
    /// <summary>
    /// Renders its content inside a div and, whenever the user touches that div, claims the data
    /// path of <see cref="Owner"/> for it.
    /// </summary>
    public partial class HubClaimZone : ComponentBase, IHandleEvent
    {
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// The component whose data belongs to what is shown.
        /// </summary>
        [Parameter]
        public object Owner { get; set; }

        private void Claim()
        {
            // Without an owner the zone claims nothing.
            if (Owner != null)
                HubReceiver.Claim(Owner);
        }

        // Claiming changes nothing shown here, so events don't trigger a re-render.
        Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem item, object arg)
            => item.InvokeAsync(arg);
    }
}
