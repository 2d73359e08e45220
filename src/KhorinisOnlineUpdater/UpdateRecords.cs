/*
 * Immutable records carry an update's progress counts, message, manifest and final file totals.
 */
namespace KhorinisOnlineUpdater;

internal sealed record UpdateProgress(int Completed, int Total, string Message);

internal sealed record UpdateResult(DistributionManifest Manifest, int InstalledFiles, int CurrentFiles);
