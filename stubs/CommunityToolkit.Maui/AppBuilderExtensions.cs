// Replaces CommunityToolkit.Maui's AppBuilderExtensions (UseMauiCommunityToolkit), which no registry here serves.
// The app's converters and pickers need no registration, so the builder is returned as it is.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
