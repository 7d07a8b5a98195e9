/*
 * No member has the value 0, so default(Serverstate) is unnamed.
 */
namespace FAP
{
    public enum Serverstate
    {
        Starting = 1,
        Started = 2,
        Stopping = 3,
        Stopped = 4,
    }
}
