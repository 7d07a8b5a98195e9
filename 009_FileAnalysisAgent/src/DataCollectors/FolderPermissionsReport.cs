using System;

namespace FileAnalysisAgent.DataCollectors
{
    /// <summary>
    /// How folder permissions are shown: generic access rights by name, and the scope an
    /// inherited rule applies to as Windows names it.
    /// </summary>
    public static class FolderPermissionsReport
    {
        [Flags]
        public enum AccessMask : uint
        {
            GenericAll = 0x10000000,
            GenericExecute = 0x20000000,
            GenericWrite = 0x40000000,
            GenericRead = 0x80000000
        }

        private const int CONTAINER_INHERIT = 1;
        private const int OBJECT_INHERIT = 2;
        private const int INHERIT_ONLY = 2;

        public static string GetAppliesTo(int propagation, int inheritance)
        {
            bool inheritOnly = (propagation & INHERIT_ONLY) == INHERIT_ONLY;
            bool folders = (inheritance & CONTAINER_INHERIT) == CONTAINER_INHERIT;
            bool files = (inheritance & OBJECT_INHERIT) == OBJECT_INHERIT;
            if (folders && files)
            {
                return inheritOnly ? "Subfolders and files only" : "This folder, subfolders and files";
            }
            if (folders)
            {
                return inheritOnly ? "Subfolders only" : "This folder and subfolders";
            }
            if (files)
            {
                return inheritOnly ? "Files only" : "This folder and files";
            }
            return "This folder only";
        }
    }
}
