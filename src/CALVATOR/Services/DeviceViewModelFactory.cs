/*
 * Builds a view model for a device node. It looks up a registered view-model type, then resolves a
 * Func<CANNodeModel, thatType> factory from the service provider and invokes it with the node.
 */
using CALVATOR.Devices;
using CALVATOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace CALVATOR.Services
{
    internal class DeviceViewModelFactory : IViewModelFactory
    {
        private readonly IServiceProvider _serviceProvider;

        // Maps device type to the VM’s Type
        private readonly Dictionary<string, Type> _viewModelDictionary;

        public DeviceViewModelFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _viewModelDictionary = new Dictionary<string, Type>();
        }

        public ViewModelBase? Create(CANNodeModel node)
        {
            // The key is always "Switch", whatever the node. Only the type registered under that
            // name is used, and without it Create returns null.
            if (!_viewModelDictionary.TryGetValue("Switch", out var viewModelType))
                return null;

            var factoryType = typeof(Func<,>).MakeGenericType(typeof(CANNodeModel), viewModelType);

            // The cast works for Func<CANNodeModel, T> when T derives from ViewModelBase, because
            // Func is covariant in its result. An unregistered factory also gives null.
            return (_serviceProvider.GetService(factoryType) as Func<CANNodeModel, ViewModelBase>)?.Invoke(node);
        }

        public void Register<TViewModel>(string name)
        {
            // Registering the same name again replaces the earlier type.
            _viewModelDictionary[name] = typeof(TViewModel);
        }
    }
}
