using CommunityToolkit.Mvvm.ComponentModel;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Common base for every view-model; supplies property-change notification.
/// </summary>
public abstract class ViewModelBase : ObservableObject;
