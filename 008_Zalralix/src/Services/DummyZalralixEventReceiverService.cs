/*
 * Event receiver whose screenshot request does nothing when called.
 */
using Schema;

namespace Zalralix.Services;

public class DummyZalralixEventReceiverService : IZalralixEventReceiverService
{
    public void TakeScreenshot()
    {
    }
}
