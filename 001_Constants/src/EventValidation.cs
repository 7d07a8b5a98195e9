namespace Constants
{
    // OBJECT_ID values of the endpoint rule fields; 0 means no match.
    public enum AccessForm
    {
        Local = 1,
        Network = 2
    }

    public enum fileActions
    {
        FILE_ACTION_REMOVED = 2
    }

    public enum filePropertyType
    {
        IsHidden = 1,
        IsEncrypted = 2,
        IsCompressed = 3,
        IsReadOnly = 4,
        IsSystem = 5,
        IsTemporary = 6
    }

    public enum fileType
    {
        File = 1,
        Folder = 2,
        Any = 3
    }

    public enum generatedBy
    {
        Nothing = 0,
        User = 1,
        Others = 2
    }

    public enum eventUser
    {
        eventByMe = 1,
        eventByOthers = 2
    }
}
