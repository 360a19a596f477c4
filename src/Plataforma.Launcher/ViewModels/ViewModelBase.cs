using CommunityToolkit.Mvvm.ComponentModel;

namespace Plataforma.Launcher.ViewModels;

/// <summary>Base de todos los view models: avisa a la vista de cada cambio.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
