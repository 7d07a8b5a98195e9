/*
 * Short string codes for Windows client versions, declared as constants so every comparison uses
 * one spelling.
 */
using System;

namespace Constants
{
    public static class OsConstant
    {
        public const String WindowsXP = "WINXP";
        public const String WindowsVista = "VISTA";
        public const String Windows8 = "WIN8";
        public const String Windows7 = "WIN7";
    }
}
