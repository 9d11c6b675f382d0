/*
 * Contract for view models that run asynchronous work when they are loaded.
 */
namespace LanriNia.ViewModels;

internal interface IContentViewModel
{
    Task OnLoad();
}
