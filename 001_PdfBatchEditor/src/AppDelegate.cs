/*
 * UIKit application delegate that hands app construction to MauiProgram.CreateMauiApp.
 */
using Foundation;

namespace PdfBatchEditor;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
