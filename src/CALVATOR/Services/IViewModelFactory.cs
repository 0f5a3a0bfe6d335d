/*
 * Contract that creates the view model for a given CAN node.
 */
using CALVATOR.Devices;
using CALVATOR.ViewModels;

namespace CALVATOR.Services
{ 
    public interface IViewModelFactory
    {
        ViewModelBase Create(CANNodeModel node);
    }
}
