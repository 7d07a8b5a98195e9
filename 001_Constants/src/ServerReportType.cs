/*
 * Kinds of server report, numbered from zero, so StorageReport is the default.
 */
namespace Constants
{
    public enum ServerReportType
    {
        StorageReport = 0,
        FileInfoReport = 1,
        FolderPermissions = 2
    }
}
