namespace MelteNo.Core.Services;

/// <summary>
/// Everything the classifier needs to know about one row, already resolved down to words and plain values, so
/// <see cref="SuspiciousTrafficClassifier"/> never has to touch the process list, the filesystem, or a live socket.
///
/// <paramref name="ImagePath"/> is empty when Windows would not say where the program lives; the classifier then
/// judges by the program name alone (see <see cref="SuspiciousTrafficClassifier.Classify"/>).
/// </summary>
public readonly record struct ConnectionFacts(
    string Scope,
    string Status,
    string ProcessName,
    string ImagePath,
    bool ListeningOnAllInterfaces,
    int LocalPort,
    int RemotePort,
    GeoResult Geo);
