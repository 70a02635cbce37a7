namespace GaldaRia.App.ViewModels;

/// <summary>
/// Backing model for the Tools utility page.
/// </summary>
public class ToolsPanelViewModel : ViewModelBase;
