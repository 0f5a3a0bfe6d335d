/*
 * Contract for navigating by view model instance, by type with a parameter, or to a CAN node's
 * device view.
 */
using CALVATOR.Devices;
using CALVATOR.ViewModels;

namespace CALVATOR.Services;

public interface INavigationService
{
    void NavigateTo(ViewModelBase vm);

    void NavigateTo<T>(object? parameter = null) where T : ViewModelBase;

    void NavigateTo<TViewModel, TParam>(TParam parameter) where TViewModel : ViewModelBase;
    void NavigateToDeviceView(CANNodeModel node);
}
