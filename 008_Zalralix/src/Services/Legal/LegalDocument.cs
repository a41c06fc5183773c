/*
 * Two legal documents: the licence agreement and the data notice.
 */
namespace Zalralix.Services.Legal;

public enum LegalDocument
{
    LicenceAgreement,
    DataNotice
}
