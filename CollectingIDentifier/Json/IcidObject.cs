namespace CollectingIDentifier.Json
{
    /// <summary>
    /// Common type of the parsed packets that CIDObjectFromJson returns; packetType tells which
    /// CIDObject it is.
    /// </summary>
    public interface IcidObject
    {
    }
}
