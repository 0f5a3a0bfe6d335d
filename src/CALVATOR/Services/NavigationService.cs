/*
 * Switches the shown page by assigning MainViewModel.CurrentViewModel. The new view model is
 * either passed in, resolved from the service provider, built by a registered Func factory from a
 * parameter, or built for a device node through IViewModelFactory.
 */
using CALVATOR.Devices;
using CALVATOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace CALVATOR.Services
{
    public class NavigationService : INavigationService
    {
        private readonly MainViewModel _mainViewModel;
        private readonly IServiceProvider _services;
        private readonly IViewModelFactory _factory;
        public NavigationService(
            MainViewModel mainViewModel, 
            IServiceProvider services, 
            IViewModelFactory factory)
        {
            _mainViewModel = mainViewModel;
            _services = services;
            _factory = factory; 
        }

        public void NavigateTo(ViewModelBase vm)
        {
            _mainViewModel.CurrentViewModel = vm;
        }

        /// <summary>
        /// The parameter is not used. T must be registered, or GetRequiredService throws.
        /// </summary>
        public void NavigateTo<T>(object parameter = null) where T : ViewModelBase
        {
            var viewModel = _services.GetRequiredService<T>();
            _mainViewModel.CurrentViewModel = viewModel;
        }

        public void NavigateTo<TViewModel, TParam>(TParam parameter) where TViewModel : ViewModelBase
        {
            // Needs a registered Func<TParam, TViewModel>; without one GetRequiredService throws
            // before the page changes.
            var factory = _services.GetRequiredService<Func<TParam, TViewModel>>();
            var viewModel = factory(parameter);
            _mainViewModel.CurrentViewModel = viewModel;
        }

        public void NavigateToDeviceView(CANNodeModel node)
        {
            var vm = _factory.Create(node);
            // When the factory has no view model for the node, the current page stays as it is.
            if (vm is not null)
            {
                _mainViewModel.CurrentViewModel = vm;
            }
        }
    }
}
