/*
 * Hands out sequence numbers starting at 1; the lock keeps increment and read together, so
 * concurrent callers never share one.
 */
namespace WebLogger.LogEntries
{
  public static class LongSequencer
  {
    private static long lastSequence = 0;
    private static object lockObject = new object();

    public static long GetNextSequence()
    {
      long sequence;
      lock (lockObject)
      {
        lastSequence++;
        sequence = lastSequence;
      }
      return sequence;
    }
  }
}
