/*
 * Async alert contract: ShowConfirm yields a bool, ShowInput yields a string or null, and
 * ShowMessage defaults to the Informational style; options are optional.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace CorUI.Services.Alert
{
    public interface IAlertService
    {
        Task ShowError(string title, string message);
        Task ShowMessage(string title, string message, AlertStyle style = AlertStyle.Informational);
        Task<bool> ShowConfirm(string title, string message, AlertConfirmOptions? options = null);
        Task<string?> ShowInput(string title, string message, AlertInputOptions? options = null);
    }
}
