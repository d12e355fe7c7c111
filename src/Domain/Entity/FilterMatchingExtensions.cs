/*
 * Turns a FilterMatching value into a lowercase phrase for display, returning an empty string for
 * any value other than the two handled cases.
 */
namespace synchronizer.Domain.Entity
{
    public static class FilterMatchingExtensions
    {
        public static string GetView(this FilterMatching filterMatching)
        {
            switch (filterMatching)
            {
                case FilterMatching.AtLeastOneFilter:
                    return "at least one filter";
                case FilterMatching.AllFilters:
                    return "all filters";
                default:
                    return "";
            }
        }
    }
}
