using System;

namespace Constants
{
    public static class FapPath
    {
        /// <summary>
        /// The product folder under the common application data folder, with a trailing backslash.
        /// </summary>
        public static readonly string COMMON_APP_DATA = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ManageEngine\DataSecurityPlus\";
    }
}
