/*
 * Immutable value pairing a tile position and local offset with latitude and longitude.
 */
namespace OmsiToGeo;

/// <summary>
/// As a record struct, equality compares all six fields.
/// </summary>
public readonly record struct ReferencePoint(int TileX, int TileY, decimal LocalX, decimal LocalY, decimal Latitude, decimal Longitude) {
}
