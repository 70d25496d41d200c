// Stands in for Apple's Vision framework: text recognition handed on to tesseract (TSV output gives lines,
// words, pixel boxes and confidences). Boxes come back as Vision gives them: normalised 0..1, lower-left origin.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Vision
{
    public delegate void VNRequestCompletionHandler(VNRequest request, Foundation.NSError? error);

    public enum VNRequestTextRecognitionLevel
    {
        Accurate = 0,
        Fast = 1,
    }

    public class VNImageOptions
    {
    }

    public class VNObservation : Foundation.NSObject
    {
    }

    /// <summary>Stands in for VNRectangleObservation (VNDetectedObjectObservation): a normalised box.</summary>
    public class VNRectangleObservation : VNObservation
    {
        public CoreGraphics.CGRect BoundingBox { get; internal init; }
    }

    /// <summary>Stands in for VNRecognizedTextObservation: one recognized line.</summary>
    public class VNRecognizedTextObservation : VNRectangleObservation
    {
        internal VNRecognizedText Text { get; init; } = null!;

        /// <summary>
        /// At most one candidate is ever returned in this stub, whatever the count asked for;
        /// Vision can return several ranked candidates for a line.
        /// </summary>
        public VNRecognizedText[] TopCandidates(nuint maxCandidateCount) => maxCandidateCount > 0 ? [Text] : [];
    }

    /// <summary>Stands in for VNRecognizedText: a line's text, confidence and the pixel boxes of its words.</summary>
    public class VNRecognizedText : Foundation.NSObject
    {
        internal List<(int Start, int Length, int Left, int Top, int Width, int Height)> Words { get; } = [];
        internal int ImageWidth, ImageHeight;

        public string String { get; internal set; } = string.Empty;
        public float Confidence { get; internal set; }

        /// <summary>The box of the words the UTF-16 range touches, normalised with a lower-left origin.</summary>
        public VNRectangleObservation? GetBoundingBox(Foundation.NSRange range, out Foundation.NSError? error)
        {
            var hit = Words.Where(w => w.Start < range.Location + range.Length && range.Location < w.Start + w.Length).ToList();
            if (hit.Count == 0)
            {
                error = new Foundation.NSError("The range holds no recognized characters.");
                return null;
            }
            error = null;
            int left = hit.Min(w => w.Left), top = hit.Min(w => w.Top);
            int right = hit.Max(w => w.Left + w.Width), bottom = hit.Max(w => w.Top + w.Height);
            return new VNRectangleObservation
            {
                BoundingBox = new CoreGraphics.CGRect(
                    (NFloat)((double)left / ImageWidth), (NFloat)(1 - (double)bottom / ImageHeight),
                    (NFloat)((double)(right - left) / ImageWidth), (NFloat)((double)(bottom - top) / ImageHeight)),
            };
        }
    }

    public abstract class VNRequest : Foundation.NSObject
    {
        internal VNObservation[] Results = [];

        public T[]? GetResults<T>() where T : VNObservation => Results.OfType<T>().ToArray();
    }

    /// <summary>Stands in for VNRecognizeTextRequest.</summary>
    public class VNRecognizeTextRequest : VNRequest
    {
        /// <summary>Vision's language tags back to tesseract's codes (tag first, then its language part).</summary>
        private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "eng", ["es"] = "spa", ["fr"] = "fra", ["de"] = "deu", ["it"] = "ita", ["pt"] = "por",
            ["nl"] = "nld", ["vi"] = "vie", ["zh-Hans"] = "chi_sim", ["zh-Hant"] = "chi_tra", ["ja"] = "jpn",
            ["ko"] = "kor", ["ru"] = "rus", ["uk"] = "ukr",
        };

        public VNRecognizeTextRequest(VNRequestCompletionHandler completionHandler) => CompletionHandler = completionHandler;

        internal VNRequestCompletionHandler CompletionHandler { get; }
        /// <summary>
        /// The level is stored but has no effect in this stub, since tesseract runs the same way
        /// for both values; in Vision, Fast and Accurate choose different recognition paths.
        /// </summary>
        public VNRequestTextRecognitionLevel RecognitionLevel { get; set; }
        public bool UsesLanguageCorrection { get; set; } = true;
        public string[] RecognitionLanguages { get; set; } = ["en-US"];

        internal string TesseractLanguages => string.Join('+', RecognitionLanguages.Select(tag =>
            Codes.TryGetValue(tag, out var code) || Codes.TryGetValue(tag.Split('-')[0], out code) ? code : tag));
    }

    /// <summary>Stands in for VNImageRequestHandler: runs the requests on one image.</summary>
    public class VNImageRequestHandler : Foundation.NSObject
    {
        private readonly CoreGraphics.CGImage _image;

        public VNImageRequestHandler(CoreGraphics.CGImage image, VNImageOptions options) => _image = image;

        public bool Perform(VNRequest[] requests, out Foundation.NSError? error)
        {
            error = null;
            var png = Path.Combine(Path.GetTempPath(), "vision-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                File.WriteAllBytes(png, _image.EncodePng());
                foreach (var request in requests.OfType<VNRecognizeTextRequest>())
                {
                    var args = new List<string> { png, "stdout", "-l", request.TesseractLanguages };
                    if (!request.UsesLanguageCorrection)
                        args.AddRange(["-c", "load_system_dawg=0", "-c", "load_freq_dawg=0"]);
                    args.Add("tsv");
                    var (code, output, err) = Foundation.Tools.Run("tesseract", [.. args]);
                    if (code != 0)
                    {
                        error = new Foundation.NSError(err.Trim());
                        return false;
                    }
                    request.Results = ReadLines(output);
                    request.CompletionHandler(request, null);
                }
                return true;
            }
            finally
            {
                File.Delete(png);
            }
        }

        /// <summary>
        /// TSV columns: level page block par line word left top width height conf text; level 5 rows are words
        /// (conf 0..100), grouped into lines by block, paragraph and line number.
        /// </summary>
        private VNObservation[] ReadLines(string tsv)
        {
            var lines = new List<VNObservation>();
            foreach (var group in tsv.Split('\n').Skip(1)
                         .Select(row => row.TrimEnd('\r').Split('\t'))
                         .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
                         .GroupBy(c => (c[2], c[3], c[4])))
            {
                var text = new VNRecognizedText { ImageWidth = (int)_image.Width, ImageHeight = (int)_image.Height };
                var confidences = new List<double>();
                foreach (var c in group)
                {
                    var word = c[11].Trim();
                    if (text.String.Length > 0)
                        text.String += " ";
                    int I(int i) => int.Parse(c[i], CultureInfo.InvariantCulture);
                    text.Words.Add((text.String.Length, word.Length, I(6), I(7), I(8), I(9)));
                    text.String += word;
                    confidences.Add(double.Parse(c[10], CultureInfo.InvariantCulture) / 100);
                }
                text.Confidence = (float)confidences.Average();
                var all = new Foundation.NSRange(0, text.String.Length);
                lines.Add(new VNRecognizedTextObservation { Text = text, BoundingBox = text.GetBoundingBox(all, out _)!.BoundingBox });
            }
            return [.. lines];
        }
    }
}
