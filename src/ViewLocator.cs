using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Jalvotia.ViewModels;

namespace Jalvotia;

/// <summary>
/// Finds the view for a view model by name: Jalvotia.ViewModels.XViewModel shows as
/// Jalvotia.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;

        string name = data.GetType().FullName!
            .Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)
            .Replace("ViewModel", "View", StringComparison.Ordinal);
        Type? type = Type.GetType(name);

        return type is null
            ? new TextBlock { Text = "Не найдено: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
