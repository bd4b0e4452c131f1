using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ClearRemote
{
    // 共有フォルダのファイルの持ち主を確かめる。SYSTEM が読むものは、SYSTEM か管理者が置いたものだけを信じる。
    internal static class FolderSecurity
    {
        /// <summary>ファイルの持ち主。読めなければ null。</summary>
        public static SecurityIdentifier OwnerOf(string path)
        {
            try
            {
                return (SecurityIdentifier)File.GetAccessControl(path, AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
            }
            catch { return null; }
        }

        /// <summary>SYSTEM と Administrators（昇格した管理者が作ったファイルの持ち主）だけ。</summary>
        public static bool IsTrustedOwner(SecurityIdentifier owner)
        {
            return owner != null
                && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }

        /// <summary>
        /// 共有フォルダは SYSTEM と管理者だけが書ける（設定とライセンスを利用者に差し替えられないように）。
        /// control\ だけは利用者も書ける（切断の依頼、クリップボードの受け渡し）。
        /// </summary>
        public static void LockDown(string folder)
        {
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

            var root = new DirectorySecurity();
            root.SetAccessRuleProtection(true, false);
            root.SetOwner(admins);
            root.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
            root.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
            root.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, all, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(folder, root);

            string control = Directory.CreateDirectory(Path.Combine(folder, "control")).FullName;
            DirectorySecurity open = Directory.GetAccessControl(control);
            open.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify, all, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(control, open);
        }
    }
}
