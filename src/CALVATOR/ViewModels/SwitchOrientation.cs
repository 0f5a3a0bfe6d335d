/*
 * Switch orientation, either default or reversed; Default is the zero value.
 */
namespace CALVATOR.ViewModels;

public enum SwitchOrientation
{
    Default,
    Reverse,
}
