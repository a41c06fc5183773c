namespace Jalsavo.ElementsHub.Runtime;

/// <summary>
/// The automation mutation guard's request header (ADR-0001 D6): a request without it is
/// refused before the body stream is touched. Any of the user's software can still send
/// the header, but a cross-origin CORS preflight always fails because no
/// Access-Control-Allow-Origin is ever returned (the endpoints are same-origin only).
/// </summary>
public static class HubClientHeader
{
    /// <summary>The public header's name.</summary>
    public const string Name = "X-ElementsHub-Client";

    /// <summary>The value the control panel sends.</summary>
    public const string ControlPanel = "control-panel";
}
