namespace MelteNo.Core.Services;

/// <summary>
/// Parses a strictly bounded integer tuning value from a command-line option or environment
/// variable. A value that is absent keeps its default; a value that is present but malformed or out
/// of the supported range is rejected rather than silently replaced by the default.
/// </summary>
public static class OperationalTuningParser
{
    public static int ParseBoundedInt(string? raw, int defaultValue, int minimum, int maximum, string option, string environmentVariable)
    {
        // Only null means absent; an empty or whitespace string fails parsing and throws.
        if (raw is null) return defaultValue;

        if (!int.TryParse(raw, out var parsed))
        {
            // Range applies after parsing, so overflow beyond int is reported here as not a whole
            // number.
            throw new OperationalTuningConfigurationException($"Invalid value '{raw}' for {option} / {environmentVariable}. Supply a whole number from {minimum} to {maximum}.");
        }
        // Both bounds are inclusive.
        if (parsed < minimum || parsed > maximum)
        {
            throw new OperationalTuningConfigurationException($"Invalid value '{raw}' for {option} / {environmentVariable}. It must be from {minimum} to {maximum}.");
        }

        return parsed;
    }
}

/// <summary>
/// A configuration problem with an operational tuning value, raised where the value is read.
/// </summary>
public sealed class OperationalTuningConfigurationException : Exception
{
    public OperationalTuningConfigurationException(string message) : base(message) { }
}
