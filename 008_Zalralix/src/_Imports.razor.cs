namespace Zalralix
{
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using ECharts;
    using RilNet;
    using RilNet.Types;
    using RilNetCalculations;
    using Entities;
    using Schema;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using TabularExport;
    using Layout;
    using CorUI;

    /// <summary>
    /// Holds no members of its own; the using directives above are what the Razor components in
    /// this namespace share.
    /// </summary>
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
