using Microsoft.Extensions.DependencyInjection;

namespace PdfBatchEditor.Services;

/// <summary>
/// Resolves a service from the running app's container, for views the container does not create.
/// </summary>
public static class ServiceHelper
{
    public static T Get<T>() where T : notnull =>
        Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<T>();
}
