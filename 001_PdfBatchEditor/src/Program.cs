/*
 * Starts the UIKit run loop with AppDelegate as the application delegate.
 */
using UIKit;

namespace PdfBatchEditor;

public class Program
{
    static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
