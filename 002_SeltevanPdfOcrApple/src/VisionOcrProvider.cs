/*
 * Runs Vision text recognition on a page image and splits each recognized line's top candidate
 * into whitespace-separated words with pixel boxes in top-left space. RecognizeAsync copies the
 * stream to bytes on the calling thread, and Recognize then decodes it, configures the request
 * from the constructor flags and the option languages, performs it synchronously and walks the
 * observations. Every word in a line shares that line's clamped confidence, and the average is
 * taken per word, including words with no box. Boxes come from TryGetWordBox, and any failure
 * there yields a word with default coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Seltevan.PdfOcr.Apple
{
    /// <summary>Apple Vision <see cref="Vision.VNRecognizeTextRequest"/> implementation of <see cref="IOcrProvider"/>.</summary>
    public sealed class VisionOcrProvider : IOcrProvider
    {
        /// <summary>
        /// Selects Vision's Accurate rather than its Fast recognition level.
        /// </summary>
        private readonly bool _accurate;
        private readonly bool _useLanguageCorrection;

        public VisionOcrProvider(bool accurate = true, bool useLanguageCorrection = true)
        {
            _accurate = accurate;
            _useLanguageCorrection = useLanguageCorrection;
        }

        public Task<OcrPageOutput> RecognizeAsync(Stream pageImage, OcrOptions opts, CancellationToken ct)
        {
            if (pageImage == null)
            {
                throw new ArgumentNullException(nameof(pageImage));
            }
            if (opts == null)
            {
                throw new ArgumentNullException(nameof(opts));
            }

            // The stream is fully read before the task starts, so the background work never
            // touches it.
            var bytes = ReadAll(pageImage);
            return Task.Run(() => Recognize(bytes, opts, ct), ct);
        }

        private OcrPageOutput Recognize(byte[] imageBytes, OcrOptions opts, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            using var data = Foundation.NSData.FromArray(imageBytes);
            using var uiImage = UIKit.UIImage.LoadFromData(data) ?? throw new InvalidOperationException("Could not decode the page image.");
            var cg = uiImage.CGImage ?? throw new InvalidOperationException("Decoded page image has no CGImage.");

            var imgW = (int)cg.Width;
            var imgH = (int)cg.Height;
            if (imgW <= 0 || imgH <= 0)
            {
                // A zero-size image returns a default output without running Vision.
                return new OcrPageOutput();
            }

            var list = new List<OcrWord>();
            double sum = 0d;
            int wordCount = 0;

            // The handler is empty because Perform runs synchronously, and the results are read
            // from req after it returns.
            using var req = new Vision.VNRecognizeTextRequest(static (_, _) => { });
            req.RecognitionLevel = _accurate ? Vision.VNRequestTextRecognitionLevel.Accurate : Vision.VNRequestTextRecognitionLevel.Fast;
            req.UsesLanguageCorrection = _useLanguageCorrection;
            var langs = AppleLanguageMap.ToBcp47(opts.Languages);
            // With no mapped languages, Vision's default recognition languages stay in effect.
            if (langs.Length > 0)
            {
                req.RecognitionLanguages = langs;
            }

            using var handler = new Vision.VNImageRequestHandler(cg, new Vision.VNImageOptions());
            // Fails when Perform returns false or reports an error, even though one of the two
            // alone is enough.
            if (!handler.Perform(new Vision.VNRequest[] { req }, out var performErr) || performErr != null)
            {
                throw new InvalidOperationException("Vision OCR failed" + (performErr != null ? ": " + performErr.LocalizedDescription : ".") );
            }

            var results = req.GetResults<Vision.VNRecognizedTextObservation>();
            if (results != null)
            {
                foreach (var obs in results)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only the single best candidate for each line is used.
                    var candidates = obs.TopCandidates(1);
                    if (candidates == null || candidates.Length == 0)
                    {
                        continue;
                    }
                    var text = candidates[0];
                    var s = text.String ?? string.Empty;
                    if (s.Length == 0)
                    {
                        continue;
                    }

                    // The line's confidence is clamped to 0 to 1 and applied to every word split
                    // from that line.
                    var conf = Clamp01(text.Confidence);
                    // Split composed lines into per-word ranges inside <see cref="NSString"/> UTF-16 space.
                    foreach (var (tok, start, len) in SplitWords(s))
                    {
                        // Counted before the box lookup, so words without coordinates still weigh
                        // in the average.
                        sum += conf;
                        wordCount++;
                        CoreGraphics.CGRect? cgRect = TryGetWordBox(text, start, len);
                        if (cgRect.HasValue)
                        {
                            // Vision bounding boxes are normalized (0..1), lower-left origin. Convert to top-left pixels.
                            var bb = cgRect.Value;
                            // For a 1000×800 image and a box X=0.1, Y=0.2, W=0.3, H=0.05, this
                            // gives left 100, w 300, h 40 and top (1-0.2-0.05)*800 = 600.
                            var left = (int)Math.Round(bb.X * imgW);
                            var w = (int)Math.Round(bb.Width * imgW);
                            var h = (int)Math.Round(bb.Height * imgH);
                            var top = (int)Math.Round((1.0 - bb.Y - bb.Height) * imgH);
                            // Only the top edge is clamped at zero; the other values are used as
                            // rounded.
                            list.Add(new OcrWord
                            {
                                Text = tok,
                                Confidence = conf,
                                X = left,
                                Y = Math.Max(0, top),
                                Width = w,
                                Height = h,
                            });
                        }
                        else
                        {
                            // Words without a box keep their default position and size.
                            list.Add(new OcrWord { Text = tok, Confidence = conf });
                        }
                    }
                }
            }

            var avg = wordCount > 0 ? sum / wordCount : 0d;
            return new OcrPageOutput { Words = list, AverageConfidence = avg };
        }

        /// <summary>
        /// Offsets from SplitWords are C# string indices, which are UTF-16 units and so match
        /// NSString ranges; an error, a null observation or any exception all yield null.
        /// </summary>
        private static CoreGraphics.CGRect? TryGetWordBox(Vision.VNRecognizedText text, int start, int length)
        {
            try
            {
                var range = new Foundation.NSRange(start, length);
                var obs = text.GetBoundingBox(range, out var err);
                if (err != null || obs == null)
                {
                    return null;
                }

                return obs.BoundingBox;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Yields each token with its start and length, so "  ab  c" gives ("ab",2,2) and
        /// ("c",6,1); leading, trailing or repeated whitespace never produces an empty token.
        /// </summary>
        private static IEnumerable<(string Token, int Start, int Length)> SplitWords(string line)
        {
            // Treat any Unicode whitespace as a separator.
            var i = 0;
            var n = line.Length;
            while (i < n)
            {
                while (i < n && char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                if (i >= n)
                {
                    break;
                }
                var start = i;
                while (i < n && !char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                yield return (line.Substring(start, i - start), start, i - start);
            }
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp01(double c)
        {
            if (c < 0)
            {
                return 0;
            }
            if (c > 1)
            {
                return 1;
            }
            return c;
        }

        /// <summary>
        /// A MemoryStream copies its whole contents whatever its position; other seekable streams
        /// are rewound to 0, while non-seekable streams are read from their current position.
        /// </summary>
        private static byte[] ReadAll(Stream s)
        {
            if (s is MemoryStream ms)
            {
                return ms.ToArray();
            }
            using var copy = new MemoryStream();
            if (s.CanSeek)
            {
                s.Position = 0;
            }
            s.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
