/*
 * Property bag in which every value is a string, amounts, counts and drawn_at included, so callers
 * must parse numbers or dates themselves.
 */
namespace QuaviZo.sources
{
    public class FDJEuroItem
    {
        public string eid { get; set; }

        public string este_game_eid { get; set; }

        public string este_game_version { get; set; }
        public string este_game_theme { get; set; }
        public string este_funding_type { get; set; }
        public string drawn_at { get; set; }
        public string type { get; set; }
        public string amount { get; set; }
        public string amount_guarantee { get; set; }
        public string rolldown { get; set; }
        public string count { get; set; }
    }
}
