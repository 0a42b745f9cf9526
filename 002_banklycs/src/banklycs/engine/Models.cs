/*
 * Plain data classes that carry song catalog entries, lyrics divided into headed groups of slides,
 * and request bodies for deleting a playlist and injecting songs.
 */
using System.Collections.Generic;

namespace Banklycs
{
    public class SongCatalogItem {
        public string filename { get; set; } = ""; public string pro { get; set; } = ""; public string title { get; set; } = "";
        public string artist { get; set; } = ""; public string category { get; set; } = ""; public string search_index { get; set; } = "";
    }
    /// <summary>
    /// Each inner list holds the strings of one slide.
    /// </summary>
    public class LyricsGroup { public string header { get; set; } = ""; public List<List<string>> slides { get; set; } = new(); }
    public class LyricsResponse {
        public string filename { get; set; } = ""; public string title { get; set; } = "";
        public List<LyricsGroup> groups { get; set; } = new(); public string raw { get; set; } = "";
    }
    public class PlaylistDeleteRequest { public string name { get; set; } }
    public class InjectRequest {
        /// <summary>
        /// Unlike the other string properties, name has no initializer, so it stays null unless
        /// set.
        /// </summary>
        public List<string> songs { get; set; } = new(); public string name { get; set; }
        /// <summary>
        /// styles and contents also have no initializer and are null when not supplied.
        /// </summary>
        public string workspace { get; set; } = ""; public Dictionary<string, string> styles { get; set; }
        public Dictionary<string, string> contents { get; set; }
    }
}
