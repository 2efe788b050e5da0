namespace CollectingIDentifier.Json
{
    /// <summary>
    /// Marks the parameter types a CIDObject can carry.
    /// </summary>
    public interface IParameters
    {
    }
}
