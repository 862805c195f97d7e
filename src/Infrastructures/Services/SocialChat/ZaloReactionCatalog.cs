namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>Bảng đổi emoji ⇄ icon của Zalo.</summary>
    public static class ZaloReactionCatalog
    {
        /// <summary>Icon của Zalo dùng để bỏ phản ứng — quy ước của chính Zalo, không phải do mình đặt.</summary>
        public const string RemoveIcon = "/-remove";

        /// <summary>
        /// Ordinal matching: the heart key includes U+FE0F, so a bare "❤" finds no icon.
        /// </summary>
        private static readonly Dictionary<string, string> IconByEmoji = new(StringComparer.Ordinal)
        {
            ["😆"] = ":>",
            ["👍"] = "--b",
            ["😢"] = ":-((",
            ["😡"] = "/-strong",
            ["❤\uFE0F"] = "/-heart",
            ["😮"] = ":o",
        };

        /// <summary>
        /// Built by inverting IconByEmoji, so every icon must be unique; a duplicate value makes
        /// ToDictionary throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> EmojiByIcon = IconByEmoji.ToDictionary(
            x => x.Value,
            x => x.Key,
            StringComparer.Ordinal);

        public static IReadOnlyList<string> SupportedEmojis { get; } = [.. IconByEmoji.Keys];

        /// <summary>
        /// Empty, null or unsupported emoji yields null.
        /// </summary>
        public static string? ToZaloIcon(string emoji)
            => string.IsNullOrEmpty(emoji) ? null : IconByEmoji.GetValueOrDefault(emoji);

        /// <summary>
        /// RemoveIcon has no entry here, so ToEmoji(RemoveIcon) returns null.
        /// </summary>
        public static string? ToEmoji(string zaloIcon)
            => string.IsNullOrEmpty(zaloIcon) ? null : EmojiByIcon.GetValueOrDefault(zaloIcon);
    }
}
