/*
 * Plain entity with a numeric id, an optional name and a completion flag.
 */
using System.ComponentModel.DataAnnotations;

namespace QuaviZo.sources
{
    public class TodoItem
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public bool IsComplete { get; set; }
    }
}
