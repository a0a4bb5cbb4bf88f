/*
 * Holds up to three probe results and calls a route healthy when at least two of them passed.
 */
namespace BrireLio.Core;

/// <summary>Two-of-three decision over route probe exchanges.</summary>
public readonly record struct RouteProbeSummary
{
    public int Attempted { get; }
    public int Passed { get; }
    public bool Healthy => Passed >= 2;

    public RouteProbeSummary(int attempted, int passed)
    {
        // Passed may never exceed attempted.
        if (attempted is < 0 or > 3 || passed < 0 || passed > attempted)
            throw new ArgumentOutOfRangeException(nameof(attempted));
        Attempted = attempted;
        Passed = passed;
    }
}
