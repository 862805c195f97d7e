/*
 * Builds one final prompt from an English prompt, a chosen style base and optional extra "do not"
 * text. Compose returns an empty result for a blank prompt. Otherwise it calls Resolve to pick a
 * style base, either by its code or by the lane's default, and sets StyleBaseMissing when none is
 * found. Merge then places the style text and the combined "do not" text into the prompt. They go
 * at placeholder lines if the prompt has them; otherwise the style text is put before the prompt
 * and the "do not" text after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public static class ContentPromptComposer
    {
        /// <summary>
        /// Resolve substitutes this lane when the caller passes a null or blank lane.
        /// </summary>
        public const string DefaultLane = "A";

        /// <summary>
        /// Matches a whole line that holds only a bracketed tag containing STYLE and BASE,
        /// case-insensitively, with optional spaces around the tag and between the words, such as "
        /// [Style Base]". Multiline makes ^ and $ work per line, so each such line is replaced in
        /// place.
        /// </summary>
        private static readonly Regex StyleBaseLine = new Regex(@"^[ \t]*\[[^\]\r\n]*STYLE\s*BASE[^\]\r\n]*\][ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Same whole-line rule as StyleBaseLine, but for a bracketed DO NOT tag.
        /// </summary>
        private static readonly Regex DoNotLine = new Regex(@"^[ \t]*\[[^\]\r\n]*DO\s*NOT[^\]\r\n]*\][ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        public class ComposeResult
        {
            /// <summary>
            /// Stays null when the prompt is blank or no style base resolves.
            /// </summary>
            public string FullPrompt { get; set; }
            public bool StyleBaseMissing { get; set; }          // lane không có Style Base khả dụng
            public string StyleBaseCode { get; set; }
        }

        //----------------------------------------------------------------------------------------------------
        //Prompt cuối = dùng Style Base theo code; nếu rỗng thì lấy Style Base mặc định của lane
        public static ComposeResult Compose(string promptEn, string lane, string styleBaseVersion, string doNotExtra, IReadOnlyCollection<ContentStyleBaseItem> styleBases)
        {
            var result = new ComposeResult();
            if (string.IsNullOrWhiteSpace(promptEn))
                return result;

            // An explicit styleBaseVersion code takes priority over the lane.
            var styleBase = Resolve(lane, styleBaseVersion, styleBases);
            if (styleBase == null)
            {
                result.StyleBaseMissing = true;
                return result;
            }
            result.StyleBaseCode = styleBase.Code;
            result.FullPrompt = Merge(promptEn, styleBase, doNotExtra);
            return result;
        }

        /// <summary>
        /// With a code, returns the first item whose Code matches case-insensitively, ignoring
        /// IsActive and IsDefault. Without a code, it filters by lane, blank meaning "A", and
        /// prefers an active default. It then falls back to the first active item and finally to
        /// null.
        /// </summary>
        private static ContentStyleBaseItem Resolve(string lane, string styleBaseVersion, IReadOnlyCollection<ContentStyleBaseItem> styleBases)
        {
            if (styleBases == null || styleBases.Count == 0) return null;

            string code = (styleBaseVersion ?? string.Empty).Trim();
            if (code.Length > 0)
                return styleBases.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase));

            string laneKey = (lane ?? string.Empty).Trim();
            if (laneKey.Length == 0) laneKey = DefaultLane;
            var inLane = styleBases.Where(s => string.Equals(s.Lane, laneKey, StringComparison.OrdinalIgnoreCase)).ToList();

            return inLane.FirstOrDefault(s => s.IsDefault && s.IsActive)
                ?? inLane.FirstOrDefault(s => s.IsActive);
        }

        private static string Merge(string promptEn, ContentStyleBaseItem styleBase, string doNotExtra)
        {
            // CRLF is normalised to LF in every input, so the placeholder regexes and the later
            // blank-line collapse only deal with "\n".
            string promptSach = promptEn.Replace("\r\n", "\n").Trim();
            string styleText = (styleBase.StyleBaseText ?? string.Empty).Replace("\r\n", "\n").Trim();

            // "Không lấy" = DoNotText của Style Base + extra theo bài
            var dntParts = new List<string>();
            string dntMaster = (styleBase.DoNotText ?? string.Empty).Replace("\r\n", "\n").Trim();
            if (dntMaster.Length > 0) dntParts.Add(dntMaster);
            string extra = (doNotExtra ?? string.Empty).Replace("\r\n", "\n").Trim();
            if (extra.Length > 0) dntParts.Add(extra);
            // For example, DoNotText "no text" plus extra "no logos" gives "no text\nno logos". If
            // both are empty the result is empty, and a [DO NOT] line is then simply blanked.
            string doNotText = string.Join("\n", dntParts);

            // The match flags are taken before any replacement, so they later decide whether the
            // prepend and append steps are skipped.
            bool hasStyleLine = StyleBaseLine.IsMatch(promptSach);
            bool hasDntLine = DoNotLine.IsMatch(promptSach);

            //Có dòng [STYLE BASE] / [DO NOT] thì thay đúng chỗ đó;
            //→ thiếu thì chèn Style Base lên đầu, "không lấy" xuống cuối
            if (hasStyleLine)
                promptSach = StyleBaseLine.Replace(promptSach, _ => styleText.Length > 0 ? styleText : string.Empty);
            if (hasDntLine)
                promptSach = DoNotLine.Replace(promptSach, _ => doNotText);

            var sb = new StringBuilder();
            // Style text is prepended only when the prompt had no [STYLE BASE] line, so it never
            // appears twice.
            if (!hasStyleLine && styleText.Length > 0)
            {
                sb.Append(styleText);
                sb.Append("\n\n");
            }
            sb.Append(promptSach.Trim('\n'));
            if (!hasDntLine && doNotText.Length > 0)
            {
                sb.Append("\n\n");
                sb.Append(doNotText);
            }
            // Replacing placeholders and joining blocks can leave runs of empty lines; any three
            // or more newlines shrink to exactly one blank line.
            return Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n").Trim();
        }
    }
}
