using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GaldaRia.App.Services;
using GaldaRia.App.Services.Necroid;
using GaldaRia.App.Services.PzJvm;
using GaldaRia.Core.Configuration;
using GaldaRia.Core.Models;
using GaldaRia.Core.Runtime;
using GaldaRia.Core.Steam;
using GaldaRia.Platform.Ipc;

namespace GaldaRia.App.ViewModels;

public enum PatchConfirmationResult
{
    Cancel,
    Continue,
    /// <summary>
    /// Validate is a third choice besides going ahead or cancelling.
    /// </summary>
    Validate,
}

public enum PzJvmConsentResult
{
    /// <summary>
    /// Consent result for JVM management; Declined comes first, so it is the default value.
    /// </summary>
    Declined,
    Consented,
}
