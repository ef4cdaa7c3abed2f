/*
 * Carries two integer counts and has no logic of its own.
 */
namespace QuaviZo.sources
{
    public class DuplicateItemsResult
    {
        public int GroupsWithDuplicates { get; set; }
        public int TotalDuplicateRecords { get; set; }
    }
}
