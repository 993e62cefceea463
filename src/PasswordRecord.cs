/*
 * Holds an optional password, and converts passwords to and from Base64 text protected by the
 * Windows data protection API for the current user. Store and Restore return null on any failure
 * instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace monochrome
{
   public struct PasswordRecord
   {
      string? password;


      public PasswordRecord()
      {
         password = null;
      }


      public PasswordRecord(string v)
      {
         password = v;
      }


      public string Get()
      {
         return password ?? "";
      }


      public bool Valid
      {
         // Valid only when the password is non-null and not empty.
         get { return (password?.Length > 0) == true; }
      }
   }


   public class PasswordOps
   {
      public static string? Store(string pwd)
      {
         try {
            return Convert.ToBase64String(
                  ProtectedData.Protect(Encoding.UTF8.GetBytes(pwd), null, DataProtectionScope.CurrentUser));
         }
         catch {}

         return null;
      }


      public static string? Restore(string pwdStored)
      {
         try {
            return Encoding.UTF8.GetString(
                  ProtectedData.Unprotect(Convert.FromBase64String(pwdStored), null, DataProtectionScope.CurrentUser));
         }
         catch {}

         return null;
      }
   }
}
