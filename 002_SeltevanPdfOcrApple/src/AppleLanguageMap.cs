/*
 * Converts Tesseract-style language codes into the tags Vision expects. Known codes map through a
 * case-insensitive table, other entries pass through trimmed, and en-US is the fallback when
 * nothing usable remains.
 */
using System;
using System.Collections.Generic;

namespace Seltevan.PdfOcr.Apple
{
    /// <summary>Maps Tesseract 3-letter language codes to Vision BCP-47 tags.</summary>
    internal static class AppleLanguageMap
    {
        /// <summary>
        /// Lookup ignores case, so "ENG" and "eng" both map to en-US.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
        {
            ["eng"] = "en-US",
            ["spa"] = "es-ES",
            ["fra"] = "fr-FR",
            ["deu"] = "de-DE",
            ["ita"] = "it-IT",
            ["por"] = "pt-BR",
            ["nld"] = "nl-NL",
            ["vie"] = "vi-VN",
            ["chi_sim"] = "zh-Hans",
            ["chi_tra"] = "zh-Hant",
            ["jpn"] = "ja-JP",
            ["kor"] = "ko-KR",
            ["rus"] = "ru-RU",
            ["ukr"] = "uk-UA",
        };

        /// <summary>
        /// Keeps input order and does not remove duplicates. Example: { " eng ", "", "xx-YY" }
        /// gives { "en-US", "xx-YY" }. Null, empty or all-blank input yields { "en-US" }, so the
        /// result is never empty.
        /// </summary>
        public static string[] ToBcp47(string[]? tesseractCodes)
        {
            if (tesseractCodes == null || tesseractCodes.Length == 0)
            {
                return new[] { "en-US" };
            }

            var list = new List<string>(tesseractCodes.Length);
            foreach (var raw in tesseractCodes)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                if (Map.TryGetValue(raw.Trim(), out var mapped))
                {
                    list.Add(mapped);
                }
                else
                {
                    // Already a BCP-47 tag, or a code we do not recognize; pass through so Vision can validate.
                    list.Add(raw.Trim());
                }
            }

            return list.Count > 0 ? list.ToArray() : new[] { "en-US" };
        }
    }
}
