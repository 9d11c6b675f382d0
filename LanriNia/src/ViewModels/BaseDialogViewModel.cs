using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace LanriNia.ViewModels
{
    /// <summary>
    /// Base view model for all dialog view models
    /// </summary>
    internal class BaseDialogViewModel : ObservableValidator
    {
        /// <summary>
        /// Closing event
        /// </summary>
        public event EventHandler OnClosing = delegate { };
        
        /// <summary>
        /// Close dialog event handler
        /// </summary>
        public virtual void CloseDialog() 
        {
            // Dialog is cleared before OnClosing is raised, so handlers see the dialog already
            // removed.
            Ioc.Default.GetService<MainViewModel>().Dialog = null;
            // OnClosing starts with an empty delegate, so it is not null even without subscribers.
            OnClosing(this, new EventArgs());
        }

        /// <summary>
        /// On Load event handler
        /// </summary>
        public virtual async Task OnLoad()
        {
            await Task.CompletedTask;
        }
    }
}
