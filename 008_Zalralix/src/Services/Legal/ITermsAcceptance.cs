/*
 * Reports whether the terms are accepted and records acceptance synchronously.
 */
namespace Zalralix.Services.Legal;

public interface ITermsAcceptance
{
    bool IsAvailable { get; }
    bool IsAccepted { get; }
    void Accept();
}
