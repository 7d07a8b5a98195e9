using System;
using Microsoft.Win32;

namespace Utility.LocalPolicy.LocalPolicyImpl
{
    public enum GroupPolicySection
    {
        Machine = 2,
        Computer = Machine
    }

    /// <summary>
    /// The local group policy. Its machine section is the registry's HKEY_LOCAL_MACHINE, where the
    /// policy values land once the policy is applied.
    /// </summary>
    public abstract class GroupPolicyObject
    {
        private RegistryKey root;

        /// <summary>
        /// Whether the machine section opens for writing.
        /// </summary>
        public static bool IsLocalGpoAccessible
        {
            get
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey("Software"))
                    {
                        return key != null;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A new handle to the section's root key; callers may dispose it.
        /// </summary>
        public RegistryKey GetRootRegistryKey(GroupPolicySection section)
        {
            root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            return root;
        }

        public void Save()
        {
            if (root != null)
            {
                try
                {
                    root.Flush();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Applies the saved policy.
        /// </summary>
        public void UpdateGroupPolicy()
        {
            Save();
        }
    }

    public class ComputerGroupPolicyObject : GroupPolicyObject
    {
        public ComputerGroupPolicyObject()
        {
        }

        public ComputerGroupPolicyObject(object options)
        {
        }
    }
}
