/*
 * Holds a caution-rated startup row's name and consequence until Compose formats them into the
 * keep-off confirmation text via the current culture and a caller-supplied text fetcher.
 */
using System.Globalization;

namespace FreeMyMemory.Core.Pages
{
    /// <summary>The keep-off confirmation sentence for a caution-rated startup row, not yet resolved against
    /// the machine's language: the resource key plus the row's name and consequence.
    /// <see cref="Compose"/> is the only place the pieces meet.</summary>
    public sealed record StartupConfirm(string Name, string? Consequence)
    {
        public const string Key = "Confirm_KeepOff";

        /// <summary>The sentence built with the given text fetcher; a blank consequence takes its fallback
        /// resource instead.</summary>
        public string Compose(Func<string, string> text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // Name fills {0} and the consequence fills {1}. A null or empty Consequence takes the
            // Consequence_Unknown resource, while a whitespace-only one is passed through
            // unchanged.
            return string.Format(CultureInfo.CurrentCulture, text(Key), Name,
                string.IsNullOrEmpty(Consequence) ? text("Consequence_Unknown") : Consequence);
        }
    }
}
