/*
 * Positional records holding request data (crate track ids, ports, discovery settings, favourite
 * flags, photo URLs), with no logic of their own.
 */
namespace Cylevio.Server.Api;

public record PhotoCopyRequest(long FromId, long ToId);
public record CreateCrateRequest(string Name, long[] TrackIds);
public record UpdateCrateRequest(string Name, long[] TrackIds, long? CoverTrackId);
public record AddCrateTrackRequest(long TrackId);

public record PortRequest(int Port);

/// <summary>
/// Advertise is a nullable bool, so it can be null.
/// </summary>
public record DiscoverySettingsRequest(bool? Advertise, string DisplayName);

public record FavouriteRequest(string Type, long Id, bool Value);

public record PhotoUrlRequest(string Url);
