/*
 * Enumerates the two byte orders, little-endian first, then big-endian.
 */
namespace AssetStudio
{
    public enum EndianType
    {
        LittleEndian,
        BigEndian
    }
}
