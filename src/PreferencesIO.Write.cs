/*
 * Writes typed preference values out by name, or collects them so two sets can be compared.
 * PreferencesIO_Write converts each value to text and passes it to WriteEntry, and the XML variant
 * writes each entry as a field under its node. PreferencesIO_BuildMap records each value in a
 * dictionary so two preference sets can be compared value by value. PreferencesStore pairs a
 * document with its root, creates missing child elements on request, and passes the document to
 * the preferences manager when saved.
 */
using System;
using System.Collections.Generic;
using System.Xml;

#pragma warning disable format // @formatter:off

namespace monochrome
{
   public class PreferencesStore
   {
      public required XmlDocument Document;
      public required XmlNode     Root;

      public void Save()
      {
         PreferencesManager.SetPreferencesXML(Document);
      }

      public XmlNode GetRootElem(string elem)
      {
         XmlNode? root = Root.SelectSingleNode(elem);
         if (root == null)
         {
            root = Document.CreateElement(elem);
            Root.AppendChild(root);
         }

         return root;
      }
   }
   internal class PreferencesIO_BuildMap : IPreferencesIO
   {
      /// <summary>
      /// Adding the same name twice throws, so each name must be processed only once per map.
      /// </summary>
      Dictionary<string, object> m_content = new Dictionary<string, object>();

      public void Process(ref PasswordRecord value, string name)  { m_content.Add(name, value); }
      public void Process(ref string value, string name)          { m_content.Add(name, value); }
      public void Process(ref bool value, string name)            { m_content.Add(name, value); }
      public void Process(ref ColorDesc value, string name)       { m_content.Add(name, value); }

      public void Process(ref int value, string name)             { m_content.Add(name, value);}

      public static bool Equals(PreferencesIO_BuildMap v1, PreferencesIO_BuildMap v2)
      {
         // The maps are equal when their counts match and every key of v1 is present in v2 with an
         // equal value.
         if(v1.m_content.Count != v2.m_content.Count)
            return false;

         foreach(string key in v1.m_content.Keys)
         {
            object? value1 = null;
            object? value2 = null;
            if(!v1.m_content.TryGetValue(key, out value1) || !v2.m_content.TryGetValue(key, out value2))
               return false;

            if(!object.Equals(value1, value2))
               return false;
         }

         return true;
      }
   }


   internal abstract class PreferencesIO_Write : IPreferencesIO
   {
      public abstract void WriteEntry(string name, string value);

      public void Process(ref string value, string name)
      {
         if(value != null)
            WriteEntry(name, value);
      }

      public void Process(ref bool value, string name)
      {
         WriteEntry(name, value.ToString());
      }

      public void Process(ref ColorDesc value, string name)
      {
         // An empty colour is written as an empty string, which the reader turns back into an
         // empty colour.
         if(value.IsEmpty)
            WriteEntry(name, "");
         else
            WriteEntry(name, value.AsInt.ToString());
      }

      public void Process(ref int value, string name)
      {
         WriteEntry(name, value.ToString());
      }

      public void Process(ref PasswordRecord value, string name)
      {
         var password = value.Get();
         // An empty password writes no entry at all.
         if(password == "")
            return;

         // With encryption on, the password is written under name + "Secure"; if encryption fails,
         // it is written as a plain entry under the name.
         if (PreferencesManager.Current.encryptPasswords)
         {
            var encrypted = PasswordOps.Store(password);
            if (encrypted != null)
            {
               WriteEntry(name + "Secure", encrypted);
               return;
            }
         }

         WriteEntry(name, password);
      }
   }


   internal class PreferencesIO_Write_XML : PreferencesIO_Write
   {
      private XmlDocument Document;
      private XmlNode Node;


      public PreferencesIO_Write_XML(XmlDocument document, XmlNode node)
      {
         XmlHelper.WipeStruct(node);
         Document = document;
         Node = node;
      }


      public override void WriteEntry(string name, string value)
      {
         XmlHelper.WriteStructField(Document, Node, name, value);
      }
   }
}

#pragma warning restore format // @formatter:on
