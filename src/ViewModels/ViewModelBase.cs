using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalvotia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
