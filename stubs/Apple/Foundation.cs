// Stands in for Apple's Foundation framework: the members 002 and the app call, over plain .NET.
namespace Foundation
{
    /// <summary>Stands in for NSObject: the base of the stand-in objects, disposable as the bindings are.</summary>
    public class NSObject : IDisposable
    {
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Stands in for NSData: an immutable byte buffer.</summary>
    public class NSData : NSObject
    {
        internal byte[] Bytes = [];

        public static NSData FromArray(byte[] buffer) => new() { Bytes = (byte[])buffer.Clone() };

        public byte[] ToArray() => (byte[])Bytes.Clone();
    }

    /// <summary>Stands in for NSMutableData: a byte buffer an encoder writes into.</summary>
    public class NSMutableData : NSData
    {
    }

    /// <summary>Stands in for NSError.</summary>
    public class NSError : NSObject
    {
        public NSError(string localizedDescription) => LocalizedDescription = localizedDescription;

        public string LocalizedDescription { get; }
    }

    /// <summary>Stands in for NSRange: a UTF-16 location and length.</summary>
    public struct NSRange
    {
        public NSRange(nint start, nint len)
        {
            Location = start;
            Length = len;
        }

        public nint Location;
        public nint Length;
    }

    /// <summary>Stands in for NSUrl: a file URL.</summary>
    public class NSUrl : NSObject
    {
        public string? Path { get; private init; }

        public static NSUrl FromFilename(string url) => new() { Path = System.IO.Path.GetFullPath(url) };
    }

    /// <summary>Stands in for NSAttributedString: text with CoreText attributes.</summary>
    public class NSAttributedString : NSObject
    {
        public NSAttributedString(string str, CoreText.CTStringAttributes attributes)
        {
            Value = str;
            Attributes = attributes;
        }

        public string Value { get; }
        internal CoreText.CTStringAttributes Attributes { get; }
    }

    public enum NSSearchPathDirectory
    {
        ApplicationSupportDirectory = 14,
    }

    public enum NSSearchPathDomain
    {
        User = 1,
    }

    /// <summary>Stands in for NSFileManager: the user's application-support folder is the platform's application-data folder.</summary>
    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new();

        public NSUrl[] GetUrls(NSSearchPathDirectory directory, NSSearchPathDomain domains)
            => [NSUrl.FromFilename(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create))];
    }
}
