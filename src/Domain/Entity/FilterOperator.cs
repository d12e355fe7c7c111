/*
 * Comparison operators for synchronization filters; None is the zero default.
 */
namespace synchronizer.Domain.Entity
{
    public enum FilterOperator
    {
        None,
        Equals,
        NotEquals,
        StartsWith,
        DoesntStartWith,
        Contains,
        DoesntContain
    }
}
