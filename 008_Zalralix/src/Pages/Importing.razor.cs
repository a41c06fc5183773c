/*
 * Razor component code-behind whose file name comes from the FileName parameter or, when that is
 * null, from the static NextFileName, which every initialization then clears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Zalralix.Pages
{
    public partial class Importing
    {
        [Parameter]
        public string FileName { get; set; }
        /// <summary>
        /// Static, so a single value is shared by all instances of this component.
        /// </summary>
        public static string NextFileName { get; set; }

        protected override void OnInitialized()
        {
            if (FileName == null)
                FileName = NextFileName;
            // Cleared even when the parameter was supplied, so a later instance without a
            // parameter gets null instead of this name.
            NextFileName = null;
            base.OnInitialized();
        }

        private double Progress { get; set; }

        /// <summary>
        /// These three flags default to false unless set.
        /// </summary>
        public override bool CanClose { get; set; }

        public override bool CanMaximize { get; set; }

        public override bool CanMinimize { get; set; }

        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        public override int Width { get; set; } = 500;

        public override int Height { get; set; } = 500;
    }
}
