using FileAnalysisAgent.Common;

namespace Agent.RuleValidator
{
    /// <summary>
    /// A rule field: turns the rule's value into its own form and reads the compared value from
    /// a file record or a drive.
    /// </summary>
    public interface criteria
    {
        object getValue(object value);
        object getEventMapData(FileRecord eventMap, object value);
        object getEventMapData(DriveInformation eventMap, object value);
    }

    /// <summary>
    /// A rule condition, named after its Operations member.
    /// </summary>
    public interface operators
    {
        bool checkEvent(object eventValue, object ruleValue);
    }

    // OBJECT_ID values of the ObjectType rule.
    public enum FileOrFolder
    {
        File = 1,
        Folder = 2,
        FileAndFolder = 3
    }

    // OBJECT_ID values of the FileProperty rule; IsHidden's OBJECT_VALUE is a member name.
    public enum FileProperties
    {
        isHidden = 1,
        isEncrypted = 2,
        isCompressed = 3,
        isReadOnly = 4,
        isSystem = 5,
        isTemporary = 6
    }
}
