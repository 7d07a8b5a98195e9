namespace BravaTix.EventValidation
{
    /// <summary>
    /// A rule condition, named after its Operations member: compares an event's value with the
    /// rule's.
    /// </summary>
    public interface operators
    {
        bool checkEvent(object eventValue, object ruleValue);
    }
}
