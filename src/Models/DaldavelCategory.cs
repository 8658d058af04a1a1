/*
 * Plain data holder for one category: id, schedule id, name and a product URL string.
 */
namespace ObveRa.Common.Models {
    public class DaldavelCategory
    {
        public string? CategoryId { get; set; }

        public string? ScheduleId { get; set; }

        public string? CategoryName { get; set; }

        public string? categoryProductUrl { get; set; }

    }
}
