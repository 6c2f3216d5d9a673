/*
 * Source contract returning facts for each battery and one overall charge reading.
 */
using System.Collections.Generic;

namespace MelteNo.Core.Services;

public interface IBatteryHealthSources
{
    IReadOnlyList<BatteryFacts> ReadBatteries();

    ChargeFacts ReadCharge();
}
