/*
 * Says which side a filter targets; numbering starts at 1, so default(FilterType) matches no
 * member.
 */
namespace synchronizer.Domain.Entity
{
    public enum FilterType
    {
        Jira = 1,
        Tfs = 2
    }
}
