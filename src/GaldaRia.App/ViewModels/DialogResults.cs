/*
 * Choices returned by the patch confirmation and JVM consent dialogs.
 */
namespace GaldaRia.App.ViewModels;

public enum PatchConfirmationResult
{
    Cancel,
    Continue,
    Validate,
}

public enum PzJvmConsentResult
{
    Declined,
    Consented,
}
