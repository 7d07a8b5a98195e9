namespace Constants
{
    /// <summary>
    /// ActionID values of audited events; the first ones are those AuditAction writes.
    /// </summary>
    public enum AuditingActions : long
    {
        FILE_CREATE = 1,
        FILE_OVERWRITE = 2,
        FILE_RENAME = 5,
        FILE_EXTENSION_MODIFY = 15,
        MS_WORD_RENAME = 101,
        NSIS_INSTALL_FILE_CREATE = 102,
        MS_WORD_BACKUP_CREATE = 103,
        MS_WORD_BACKUP_DELETE = 104,
        NSIS_INSTALL_MOVE_OUT = 105,
        LARGE_FILE_TRUNCATE = 106
    }
}
