/*
 * Opens a dialog from a configuration and closes one by id.
 */
using System.Threading.Tasks;

namespace CorUI.Services.Dialog
{
    public interface IDialogService
    {
        Task OpenDialog(DialogConfiguration config);
        Task CloseDialog(string dialogId);
    }
}
