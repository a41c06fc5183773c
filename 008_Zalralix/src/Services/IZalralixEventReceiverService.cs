/*
 * Exposes a single synchronous operation, TakeScreenshot, with no arguments or result.
 */
namespace Zalralix.Services;

public interface IZalralixEventReceiverService
{
    void TakeScreenshot();
}
