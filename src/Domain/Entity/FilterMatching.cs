/*
 * Chooses whether an item must pass at least one filter or all filters.
 */
namespace synchronizer.Domain.Entity
{
    public enum FilterMatching
    {
        AtLeastOneFilter,
        AllFilters
    }
}
