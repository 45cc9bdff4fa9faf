/*
 * Lets a view model run asynchronous work when it is activated.
 */
namespace TelraTor.Handkasse.Backoffice.ViewModels;

public interface IAsyncActivatable
{
    Task ActivateAsync();
}
