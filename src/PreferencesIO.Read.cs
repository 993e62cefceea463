/*
 * Reads preference values by name from a source and converts them into typed fields passed by
 * reference. Each Process overload leaves its field unchanged when the entry is missing or does
 * not convert, except colours, which are reset to empty. The XML reader flattens the fields of a
 * node into a dictionary once, and entries are then looked up there.
 */
using System;
using System.Collections.Generic;
using System.Xml;

#pragma warning disable format // @formatter:off

namespace monochrome
{
   internal abstract class PreferencesIO_Read : IPreferencesIO
   {
      public abstract string? ReadEntry(string name);

      public void Process(ref string value, string name)
      {
         string? tmp = ReadEntry(name);

         if (tmp != null)
            value = tmp;
      }

      public void Process(ref bool value, string name)
      {
         string? str = ReadEntry(name);

         if (str != null)
         {
            try
            {
               value = Convert.ToBoolean(str);
            }
            catch (FormatException) {}
         }
      }

      public void Process(ref ColorDesc value, string name)
      {
         string? str = ReadEntry(name);

         // An empty string, a missing entry or a non-numeric value all give an empty colour.
         bool success = false;
         if (str != null && str != "")
         {
            try
            {
               value = ColorDesc.FromInt(Convert.ToInt32(str));
               success = true;
            }
            catch (FormatException) { }
         }

         if (!success)
            value = ColorDesc.Empty;
      }

      public void Process(ref int value, string name)
      {
         string? str = ReadEntry(name);

         if (str != null)
         {
            try
            {
               value = Convert.ToInt32(str);
            }
            catch (FormatException) { }
         }
      }

      public void Process(ref PasswordRecord value, string name)
      {
         // The encrypted form under name + "Secure" takes precedence; if it is absent or cannot be
         // decrypted, the plain entry under the name is used.
         string? secure = ReadEntry(name + "Secure");
         if(secure != null)
         {
            string? pwd = PasswordOps.Restore(secure);
            if (pwd != null)
            {
               value = new PasswordRecord(pwd);
               return;
            }
         }

         string? plain = ReadEntry(name);
         if (plain != null)
            value = new PasswordRecord(plain);
      }
   }


   internal class PreferencesIO_Read_XML : PreferencesIO_Read
   {
      private Dictionary<string, string> Content;

      public PreferencesIO_Read_XML(XmlNode node)
      {
         Content = XmlHelper.ReadStructFields(node);
      }

      public override string? ReadEntry(string name)
      {
         return Getters.Get(Content, name);
      }
   }
}

#pragma warning restore format // @formatter:on
