/*
 * Lists comparison operators for rule conditions, numbered 1 to 17 with no zero member, so a
 * default-initialised value matches none of them.
 */
namespace Constants
{
    public enum Operations
    {
        IsEqual = 1,
        NotEqual = 2,
        Contains = 3,
        DoesNotContain = 4,
        StartsWith = 5,
        DoesNotStartWith = 6,
        EndsWith = 7,
        DoesNotEndWith = 8,
        MatchesRegex = 9,
        GreaterThan = 10,
        GreaterThanOrEqualTo = 11,
        LesserThan = 12,
        LesserThanOrEqualTo = 13,
        Before = 14,
        Within = 15,
        In = 16,
        NotIn = 17
    }
}
