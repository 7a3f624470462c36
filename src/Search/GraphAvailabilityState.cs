/*
 * Names whether search is available or which condition keeps it from running.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

public enum GraphAvailabilityState
{
    Available,

    ClientNotRegistered,

    NotConfigured,

    DialectNotVerified
}
