/*
 * Recycle bin folder names, each wrapped in backslashes so they match whole path segments.
 */
namespace Constants
{
    public static class RecycleBin
    {
        public const string FolderName2003 = "\\RECYCLER\\";
        public const string FolderName2008R2 = "\\$RECYCLE.BIN\\";
    }
}
