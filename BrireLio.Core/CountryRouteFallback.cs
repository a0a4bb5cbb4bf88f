namespace BrireLio.Core;

public static class CountryRouteFallback
{
    public static string? EffectiveCountryCode(RouteCandidate route)
    {
        // A two-letter value is the route's explicit country identity.
        if (route.CountryCode.Length == 2 && route.CountryCode.All(char.IsAsciiLetter))
            return route.CountryCode.ToUpperInvariant();
        // Reserve routes and the public primary route are treated as FI.
        return route.Role == "reserve" || route.RouteKey == "route-public-primary" ? "FI" : null;
    }

    /// <summary>Returns the selected route first, then the other candidates of the same country; nothing else.</summary>
    public static IReadOnlyList<RouteCandidate> Select(string? selectedRouteKey,
        IEnumerable<RouteCandidate> orderedCandidates)
    {
        var candidates = orderedCandidates.ToArray();
        RouteCandidate? selected = candidates.FirstOrDefault(route => route.RouteKey == selectedRouteKey);
        // An unknown or null key yields an empty list instead of falling back to another route.
        if (selected is null) return [];
        string? country = EffectiveCountryCode(selected);
        // Without a country identity no alternatives are offered, only the selected route.
        if (country is null) return [selected];
        // Candidates keep their given order and the selected key is never repeated.
        return [selected, .. candidates.Where(route => route.RouteKey != selected.RouteKey &&
            EffectiveCountryCode(route) == country)];
    }
}
