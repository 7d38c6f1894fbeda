/*
 * Shared base giving view models observable properties plus data-annotation validation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TE1700ModbusClient.ViewModels
{
    public class ViewModelBase : ObservableValidator
    {
    }
}
