/*
 * Maps each FilterOperator to a readable lowercase phrase, such as "doesn't start with" for
 * DoesntStartWith.
 */
namespace synchronizer.Domain.Entity
{
    public static class FilterOperatorExtensions
    {
        public static string GetView(this FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return "equals";
                case FilterOperator.NotEquals:
                    return "not equals";
                case FilterOperator.StartsWith:
                    return "starts with";
                case FilterOperator.DoesntStartWith:
                    return "doesn't start with";
                case FilterOperator.Contains:
                    return "contains";
                case FilterOperator.DoesntContain:
                    return "doesn't contain";
                // Any value outside the six named cases, including an arbitrary integer cast to
                // the enum, yields an empty string rather than an error.
                default:
                    return "";
            }
        }
    }
}
