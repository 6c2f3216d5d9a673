/*
 * Supplies adapter facts, internet levels keyed by string, and the current Wi-Fi link facts.
 */
using System.Collections.Generic;

namespace MelteNo.Core.Services;

public interface IConnectionStatusSources
{
    IReadOnlyList<AdapterFacts> ReadAdapters();

    IReadOnlyDictionary<string, int> ReadInternetLevels();

    WifiLinkFacts ReadWifiLink();
}
