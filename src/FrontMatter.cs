/*
 * Holds an export file's front-matter metadata; every property defaults to null, so an absent Sort
 * or Draft stays distinct from zero or false.
 */
using System.Text.Json.Serialization;

namespace NorreRo.Plugin.Docs
{
    /// <summary>
    /// The front matter of an export file.
    /// </summary>
    internal sealed class FrontMatter
    {
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Icon { get; set; }
        public long? Sort { get; set; }
        public string TranslationOf { get; set; }
        public bool? Draft { get; set; }
        public string Format { get; set; }
    }
}
