namespace OmsiToGeo
{
    /// <summary>
    /// Represents a reference point with tile coordinates, local offset, and geographic location.
    /// </summary>
    public readonly record struct ReferencePoint(
        int TileX,
        int TileY,
        decimal LocalX,
        decimal LocalY,
        decimal Latitude,
        decimal Longitude
    );
}
