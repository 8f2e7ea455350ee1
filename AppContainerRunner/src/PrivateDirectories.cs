/*
 * Builds the .local state tree under a root. Before creating anything it walks every existing
 * ancestor of the path and throws if any is a reparse point. It then gives the controller-state,
 * ui and jobs children an ACL that drops inherited entries and grants full control only to the
 * current user, LocalSystem and Administrators.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

public static class PrivateDirectories {
 public static void CheckParents(string path) {
  string full=Path.GetFullPath(path);
  // Climbs with GetDirectoryName until it returns null or empty above the drive root; components
  // that don't exist yet are skipped, not refused.
  while(!String.IsNullOrEmpty(full)){
   if((Directory.Exists(full)||File.Exists(full))&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0) throw new IOException("Private path is a reparse point");
   full=Path.GetDirectoryName(full);
  }
 }
 public static void Protect(string path) {
  CheckParents(path);
  Directory.CreateDirectory(path);
  DirectoryInfo info=new DirectoryInfo(path);
  DirectorySecurity security=new DirectorySecurity();
  security.SetAccessRuleProtection(true,false);
  SecurityIdentifier owner=WindowsIdentity.GetCurrent().User;
  foreach(SecurityIdentifier account in new[]{owner,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)}) security.AddAccessRule(new FileSystemAccessRule(account,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  info.SetAccessControl(security);
 }
 public static void PrepareApplicationState(string root) {
  CheckParents(root);
  string local=Path.Combine(Path.GetFullPath(root),".local");CheckParents(local);Directory.CreateDirectory(local);
  foreach(string child in new[]{"controller-state","ui","jobs"}) Protect(Path.Combine(local,child));
 }
}
