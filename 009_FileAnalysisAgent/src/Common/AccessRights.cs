/*
 * Wraps a Windows file-rights bit mask and tests it against named permission levels. The static
 * constructor builds cumulative level masks in a shared table: Read, Write, ReadExecute, Modify
 * and FullControl, plus a "Full Control" alias. The Matches overloads and the Is* helpers pass
 * when every bit of the requested level is set in the instance mask. ToString turns the set bits
 * into their descriptions, using folder wording for directories. Instances come from an
 * AccessMask, a number or a FileSystemRights value, and can be changed one bit at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Principal;
using FileAnalysisAgent.Log;

namespace FileAnalysisAgent.Common
{
    class AccessRights
    {
        /// <summary>
        /// This is the enumeration that reflects the AccessMask values.
        /// </summary>
        [FlagsAttribute]
        public enum AccessMask : long
        {
            /// <summary>
            /// Zero never reaches ToString's list, because every mask contains it; its description
            /// is the fallback text when no reported right is set.
            /// </summary>
            [Description("No Rights")]
            NoRights = 0,
            [Description("Read Data")]
            ReadData = 0x00000001,
            [Description("Write Data")]
            WriteData = 0x00000002,
            [Description("Append Data")]
            AppendData = 0x00000004,
            [Description("Read Extended Attributes")]
            ReadExtendedAttributes = 0x00000008,
            [Description("Write Extended Attributes")]
            WriteExtendedAttributes = 0x00000010,
            [Description("Execute")]
            Execute = 0x00000020,
            [Description("Delete Child")]
            DeleteChild = 0x00000040,
            [Description("Read Attributes")]
            ReadAttributes = 0x00000080,
            [Description("Write Attributes")]
            WriteAttributes = 0x00000100,
            [Description("Reserved")]
            Reserved1 = 0x00000200,
            [Description("Reserved")]
            Reserved2 = 0x00000400,
            [Description("Reserved")]
            Reserved3 = 0x00000800,
            [Description("Reserved")]
            Reserved4 = 0x00001000,
            [Description("Reserved")]
            Reserved5 = 0x00002000,
            [Description("Reserved")]
            Reserved6 = 0x00004000,
            [Description("Reserved")]
            Reserved7 = 0x00008000,
            [Description("Delete")]
            Delete = 0x00010000,
            [Description("Read Permissions")]
            ReadPermissions = 0x00020000,
            [Description("Write Permisions")]
            WritePermissions = 0x00040000,
            [Description("Write Owner")]
            WriteOwner = 0x00080000,
            [Description("Synchronize")]
            Synchronize = 0x00100000,
            [Description("Reserved")]
            Reserved8 = 0x00200000,
            [Description("Reserved")]
            Reserved9 = 0x00400000,
            [Description("Reserved")]
            Reserved10 = 0x00800000,
            [Description("Access SACL")]
            AccessSACL = 0x01000000,
            [Description("Reserved")]
            Reserved11 = 0x02000000,
            [Description("Reserved")]
            Reserved12 = 0x04000000,
            [Description("Reserved")]
            Reserved13 = 0x08000000,
            [Description("Generic All")]
            GenericAll = 0x10000000,
            [Description("Generic Execute")]
            GenericExecute = 0x20000000,
            [Description("Generic Write")]
            GenericWrite = 0x40000000,
            /// <summary>
            /// Negative so that it equals bit 31 of a FileSystemRights value after the
            /// FileSystemRights constructor sign-extends the 32-bit value to long; for example,
            /// 0x80000000 held as an int becomes -0x80000000L.
            /// </summary>
            [Description("Generic Read")]
            GenericRead = -0x80000000L,
        }

        /// <summary>
        /// Same bit values as AccessMask; only the wording of some descriptions differs, and
        /// ToString reads names and descriptions from this type when isDirectory is true.
        /// </summary>
        [FlagsAttribute]
        public enum AccessMaskFolder : long
        {
            [Description("No Rights")]
            NoRights = 0,
            [Description("List Directory")]
            ReadData = 0x00000001,
            [Description("Add File")]
            WriteData = 0x00000002,
            [Description("Add Subdirectory")]
            AppendData = 0x00000004,
            [Description("Read Extended Attributes")]
            ReadExtendedAttributes = 0x00000008,
            [Description("Write Extended Attributes")]
            WriteExtendedAttributes = 0x00000010,
            [Description("Traverse")]
            Execute = 0x00000020,
            [Description("Delete Child")]
            DeleteChild = 0x00000040,
            [Description("Read Attributes")]
            ReadAttributes = 0x00000080,
            [Description("Write Attributes")]
            WriteAttributes = 0x00000100,
            [Description("Reserved")]
            Reserved1 = 0x00000200,
            [Description("Reserved")]
            Reserved2 = 0x00000400,
            [Description("Reserved")]
            Reserved3 = 0x00000800,
            [Description("Reserved")]
            Reserved4 = 0x00001000,
            [Description("Reserved")]
            Reserved5 = 0x00002000,
            [Description("Reserved")]
            Reserved6 = 0x00004000,
            [Description("Reserved")]
            Reserved7 = 0x00008000,
            [Description("Delete")]
            Delete = 0x00010000,
            [Description("Read Permissions")]
            ReadPermissions = 0x00020000,
            [Description("Write Permisions")]
            WritePermissions = 0x00040000,
            [Description("Write Owner")]
            WriteOwner = 0x00080000,
            [Description("Synchronize")]
            Synchronize = 0x00100000,
            [Description("Reserved")]
            Reserved8 = 0x00200000,
            [Description("Reserved")]
            Reserved9 = 0x00400000,
            [Description("Reserved")]
            Reserved10 = 0x00800000,
            [Description("Access SACL")]
            AccessSACL = 0x01000000,
            [Description("Reserved")]
            Reserved11 = 0x02000000,
            [Description("Reserved")]
            Reserved12 = 0x04000000,
            [Description("Reserved")]
            Reserved13 = 0x08000000,
            [Description("Generic All")]
            GenericAll = 0x10000000,
            [Description("Generic Execute")]
            GenericExecute = 0x20000000,
            [Description("Generic Write")]
            GenericWrite = 0x40000000,
            [Description("Generic Read")]
            GenericRead = -0x80000000L,
        }
        /// <summary>
        /// The mask that every Matches test and ToString reads; it is public, so callers can change
        /// it directly as well as through the bit methods.
        /// </summary>
        public AccessMask accessMask;
        /// <summary>
        /// Level names used as keys of accessRightsMap; AnyControl has no entry there, and the
        /// Matches overloads answer it true without a lookup.
        /// </summary>
        public enum AccessRightsEnum
        {
            FullControl,
            Modify,
            Read,
            ReadExecute,
            Write,
            AnyControl
        }

        /// <summary>
        /// Shared level table keyed by AccessRightsEnum name, plus the "Full Control" alias, which
        /// points at the same instance as FullControl.
        /// </summary>
        public static Dictionary<string, AccessRights> accessRightsMap;

        /// <summary>
        /// Runs loadAccessRightsMap once; a second run would fail, because Dictionary.Add throws on
        /// an existing key.
        /// </summary>
        static AccessRights()
        {
            accessRightsMap = new Dictionary<string, AccessRights>();
            loadAccessRightsMap();
        }

        /// <summary>
        /// Walks every value of the chosen enum type and keeps the description of each nonzero
        /// value fully contained in the mask, dropping Reserved and Synchronize. For example, the
        /// Read level mask yields "Read Data, Read Extended Attributes, Read Attributes, Read
        /// Permissions", and an empty mask yields "No Rights".
        /// </summary>
        public string ToString(bool isDirectory)
        {
            Type enumType = accessMask.GetType();
            if (isDirectory) { enumType = typeof(AccessMaskFolder); }
            Array enumVals = Enum.GetValues(enumType);
            List<string> values = new List<string>();
            // The folder enum's values are read as AccessMask here so that Matches can test them;
            // the name lookup below still uses enumType, so folder descriptions come out.
            foreach (AccessMask enumVal in enumVals)
            {
                if (enumVal != 0 && Matches(enumVal))
                {
                    string rightName = Enum.GetName(enumType, (long)enumVal);
                    DescriptionAttribute description = Attribute.GetCustomAttribute(enumType.GetField(rightName), typeof(DescriptionAttribute)) as DescriptionAttribute;
                    // Synchronize is part of the Read level mask, so without this filter it would
                    // show in every list built from Read or a wider level.
                    if (!description.Description.Equals("Reserved") && !description.Description.Equals("Synchronize"))
                    {
                        values.Add(description.Description);
                    }
                }
            }
            // Reached for a zero mask, or for one holding only Reserved or Synchronize bits; the
            // "NoRights" member name exists in both enums, so the lookup works for either type.
            if (values.Count == 0) 
            {
                DescriptionAttribute description = Attribute.GetCustomAttribute(enumType.GetField(AccessMask.NoRights.ToString()), typeof(DescriptionAttribute)) as DescriptionAttribute;
                values.Add(description.Description);
            }
            return String.Join(", ", values.ToArray()); 

        }

        /// <summary>
        /// Each level is built from the ones before it, so Read ⊂ ReadExecute ⊂ Modify ⊂
        /// FullControl and Write ⊂ Modify; a mask that matches FullControl therefore matches every
        /// other level too.
        /// </summary>
        private static void loadAccessRightsMap()
        {
            AccessRights readAccessRights = new AccessRights(AccessMask.ReadData | AccessMask.ReadExtendedAttributes | AccessMask.ReadAttributes | AccessMask.ReadPermissions | AccessMask.Synchronize);
            accessRightsMap.Add(AccessRightsEnum.Read.ToString(), readAccessRights);

            AccessRights writeAccessRights = new AccessRights(AccessMask.WriteData | AccessMask.AppendData | AccessMask.WriteExtendedAttributes | AccessMask.WriteAttributes);
            accessRightsMap.Add(AccessRightsEnum.Write.ToString(), writeAccessRights);

            AccessRights readExecuteRights = new AccessRights(readAccessRights.accessMask | AccessMask.Execute);
            accessRightsMap.Add(AccessRightsEnum.ReadExecute.ToString(), readExecuteRights);

            AccessRights modifyRights = new AccessRights(readExecuteRights.accessMask | writeAccessRights.accessMask | AccessMask.Delete);
            accessRightsMap.Add(AccessRightsEnum.Modify.ToString(), modifyRights);

            AccessRights fullControlRights = new AccessRights(modifyRights.accessMask | AccessMask.WriteOwner | AccessMask.WritePermissions | AccessMask.DeleteChild);
            accessRightsMap.Add(AccessRightsEnum.FullControl.ToString(), fullControlRights);
            accessRightsMap.Add("Full Control", fullControlRights);
        }

        public AccessRights(AccessMask _accessMask)
        {
            accessMask = _accessMask;
        }

        /// <summary>
        /// Enum.Parse accepts the number as a decimal string, so any value becomes the mask,
        /// including combinations with no named member; for example, 1179785 gives
        /// ReadData|ReadExtendedAttributes|ReadAttributes|ReadPermissions|Synchronize.
        /// </summary>
        public AccessRights(long fileSystemRights)
        {
            accessMask = (AccessMask)Enum.Parse(typeof(AccessMask), fileSystemRights.ToString());
        }

        public AccessRights(System.Security.AccessControl.FileSystemRights fileSystemRights)
        {
            // The cast goes through the int value of FileSystemRights, so bit 31 is sign-extended;
            // see GenericRead.
            accessMask = (AccessMask)(long)fileSystemRights;
        }

        /// <summary>
        /// The three bit methods change the mask in place and return true in every case.
        /// </summary>
        public bool ToggleBit(AccessMask position)
        {
            accessMask ^= position;
            return true;
        }

        public bool SetBit(AccessMask position)
        {
            accessMask |= position;
            return true;
        }

        public bool ResetBit(AccessMask position)
        {
            accessMask &= ~position;
            return true;
        }

        /// <summary>
        /// True only when all bits of permission are set in the mask; a zero argument is always
        /// true, and a combined argument needs every one of its bits.
        /// </summary>
        public bool Matches(AccessMask permission)
        {
            bool ret = false;
            if ((accessMask & permission) == permission)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// AnyControl is true without looking at the mask. Other levels are looked up in
        /// accessRightsMap and compared bit for bit; a failed lookup is caught, logged and answered
        /// false.
        /// </summary>
        public bool Matches(AccessRightsEnum permission)
        {
            bool ret = false;
            try
            {
                if (permission == AccessRightsEnum.AnyControl)
                {
                    ret = true;
                }
                else
                {
                    AccessRights rights = accessRightsMap[permission.ToString()];
                    if (rights != null && (accessMask & rights.accessMask) == rights.accessMask)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
                Logger.FileAnalysisAgent.ErrorFormat("cannot match " + permission.ToString() + " with " + accessMask.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Accepts the display names "Full Control", "Any Control" and "Read and Execute" as well
        /// as AccessRightsEnum member names, then applies the same test as the enum overload.
        /// </summary>
        public bool Matches(string permission)
        {
            bool ret = false;
            try
            {
                AccessRightsEnum perm;
                if (permission.Equals("Full Control")) 
                {
                    perm = AccessRightsEnum.FullControl;
                }
                else if (permission.Equals("Any Control"))
                {
                    perm = AccessRightsEnum.AnyControl;
                }
                else if (permission.Equals("Read and Execute"))
                {
                    perm = AccessRightsEnum.ReadExecute;
                }
                else
                {
                    // Enum.Parse is case-sensitive here; an unknown name, or a null permission at
                    // the Equals calls above, throws and ends in the catch with false.
                    perm = (AccessRightsEnum)Enum.Parse(typeof(AccessRightsEnum), permission);
                }
                if (perm == AccessRightsEnum.AnyControl)
                {
                    ret = true;
                }
                else
                {
                    AccessRights rights = accessRightsMap[perm.ToString()];
                    if (rights != null && (accessMask & rights.accessMask) == rights.accessMask)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
                Logger.FileAnalysisAgent.ErrorFormat("cannot match " + permission + " with " + accessMask.ToString());
            }
            return ret;
        }


        
        /// <summary>
        /// Each Is* helper is the enum Matches for one level, so a wider mask also passes narrower
        /// checks: a Modify mask gives true for IsRead, IsWrite and IsReadExecute, but false for
        /// IsFullControl.
        /// </summary>
        public bool IsRead()
        {
            return Matches(AccessRightsEnum.Read);
        }

        public bool IsFullControl()
        {
            return Matches(AccessRightsEnum.FullControl);
        }

        public bool IsWrite()
        {
            return Matches(AccessRightsEnum.Write);
        }

        public bool IsReadExecute()
        {
            return Matches(AccessRightsEnum.ReadExecute);
        }

        public bool IsModify()
        {
            return Matches(AccessRightsEnum.Modify);
        }


    }
}
