namespace Zalralix.Services.Legal;

/// <summary>The default identity: with no portal integration nothing is ever remembered,
/// the console never blocks, and the prompt is dormant — Ome Pro without a licence server
/// (CI among others) keeps working as always.</summary>
public sealed class NoOpTermsAcceptance : ITermsAcceptance
{
    public bool IsAvailable => false;
    /// <summary>
    /// Reports acceptance as already given, so nothing that checks IsAccepted ever waits on the
    /// prompt.
    /// </summary>
    public bool IsAccepted => true;
    /// <summary>
    /// Does nothing, since IsAccepted is already true and nothing is stored.
    /// </summary>
    public void Accept() { }
}
