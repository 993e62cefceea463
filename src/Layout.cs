/*
 * Keeps named numeric layout values in a dictionary that is loaded on first use from a
 * per-platform XML file. Get and Set read and change the dictionary. A change starts a commit
 * delayed by one second, and further changes in that window only find the pending flag set, so
 * they are written in the same save. Commit rebuilds the whole file from the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;

namespace monochrome
{
   class Layout
   {
      static Dictionary<string, double>? g_cache = null;
      static string? g_filePath = null;
      static bool g_commitPending = false;

      // MARK: - Internals

      static string FilePath()
      {
         if (g_filePath != null)
            return g_filePath;
         g_filePath = PreferencesManager.AdditionalFilePath($"MonochromeLayout-{Platform.ID}.xml");

         return g_filePath;
      }

      static Dictionary<string, double> Cache()
      {
         if (g_cache != null)
            return g_cache;

         Dictionary<string, double> vals = new Dictionary<string, double>();
         // The cache is stored before parsing, so a missing or unreadable file leaves an empty
         // dictionary, and the file is not read again on later calls.
         g_cache = vals;

         try
         {
            var doc = new XmlDocument();
            doc.Load(FilePath());
            XmlNode? rootNode = doc.SelectSingleNode("layout");
            if (rootNode != null)
            {
               foreach (XmlNode node in rootNode.ChildNodes)
               {
                  if (node.Name == "element")
                  {
                     var nameNode = node.Attributes?.GetNamedItem("name") as XmlAttribute;
                     if (nameNode != null)
                     {
                        var valNode = node.Attributes?.GetNamedItem("value") as XmlAttribute;
                        if (valNode != null)
                        {
                           try
                           {
                              // A duplicate name, or a value that does not parse as a double,
                              // throws here, and only that entry is skipped.
                              vals.Add(nameNode.Value, Convert.ToDouble(valNode.Value));
                           }
                           catch { }
                        }
                     }
                  }
               }
            }
         }
         catch { }

         return vals;
      }

      static public void Commit()
      {
         if (!g_commitPending)
            return;
         // Clearing the flag before saving lets a Set made after this point schedule a new commit.
         g_commitPending = false;

         var doc = new XmlDocument();
         XmlElement rootNode = doc.CreateElement("layout");
         doc.AppendChild(rootNode);

         var dict = Cache();
         foreach (var keyval in dict)
         {
            var elem = doc.CreateElement("element");
            var attr = doc.CreateAttribute("name");
            attr.Value = keyval.Key;
            elem.Attributes.Append(attr);

            attr = doc.CreateAttribute("value");
            attr.Value = Convert.ToString(keyval.Value);
            elem.Attributes.Append(attr);

            rootNode.AppendChild(elem);
         }

         // An unwritable file loses this commit only; the values stay for the next one.
         try
         {
            doc.Save(FilePath());
         }
         catch { }
      }

      static async void CommitTrigger()
      {
         if (g_commitPending)
            return;
         g_commitPending = true;

         // While this delay runs, further Set calls return at the pending check, so their values
         // are included in this same Commit.
         await Task.Delay(1000);
         Commit();
      }


      public static double? Get(string key)
      {
         Dictionary<string, double> dict = Cache();
         double value = 0.0;
         if (dict.TryGetValue(key, out value))
            return value;

         return null;
      }


      public static void Set(string key, double value)
      {
         Dictionary<string, double> dict = Cache();
         double v0;
         // Setting a value equal to the stored one schedules no write.
         if (dict.TryGetValue(key, out v0) && v0 == value)
            return;

         dict[key] = value;
         CommitTrigger();
      }
   }
}
