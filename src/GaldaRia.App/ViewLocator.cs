/*
 * Avalonia data template that builds a view for any ViewModelBase by naming convention, falling
 * back to a text block naming the missing type.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GaldaRia.App.ViewModels;

namespace GaldaRia.App;

public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null)
            return null!;

        // For example, GaldaRia.App.ViewModels.LoginViewModel becomes
        // GaldaRia.App.Views.LoginView; each Replace changes every occurrence.
        var name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        // An assembly-unqualified name is looked up only in the calling assembly and the core
        // library.
        var type = Type.GetType(name);

        if (type is not null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "View not found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
