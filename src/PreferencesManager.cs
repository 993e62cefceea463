using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace monochrome
{
    /// <summary>
    /// The preferences: one XML file in the user's application-data folder. With a master
    /// password set, the file on disk is encrypted with it (AES, key from the password's MD5, the
    /// IV in front) and stays closed until SupplyMasterPassword opens it.
    /// </summary>
    public static class PreferencesManager
    {
        static string? g_masterPassword = null;
        static PreferencesData? g_current = null;

        public static event Action<PreferencesData>? Notify;

        /// <summary>
        /// The folder that holds the preferences file, created on first use.
        /// </summary>
        public static string AppPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Monochrome");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// A file of the program's own beside the preferences file.
        /// </summary>
        public static string AdditionalFilePath(string fileName)
        {
            return Path.Combine(AppPath, fileName);
        }

        static string FilePath => AdditionalFilePath("Preferences.xml");

        /// <summary>
        /// Throws when the file can't be read with this password (null for a plain file).
        /// </summary>
        static XmlDocument Load(string? password)
        {
            var doc = new XmlDocument();
            if (!File.Exists(FilePath))
            {
                doc.AppendChild(doc.CreateElement("monochrome"));
                return doc;
            }

            byte[] bytes = File.ReadAllBytes(FilePath);
            if (password != null)
            {
                using Aes aes = Aes.Create();
                aes.Key = PlatformMethods.StringMD5(password);
                bytes = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16));
            }
            doc.Load(new MemoryStream(bytes));
            return doc;
        }

        public static PreferencesStore OpenStore()
        {
            XmlDocument doc = Load(g_masterPassword);
            return new PreferencesStore { Document = doc, Root = doc.DocumentElement! };
        }

        public static void SetPreferencesXML(XmlDocument doc)
        {
            var stream = new MemoryStream();
            doc.Save(stream);
            byte[] bytes = stream.ToArray();
            if (g_masterPassword != null)
            {
                using Aes aes = Aes.Create();
                aes.Key = PlatformMethods.StringMD5(g_masterPassword);
                aes.GenerateIV();
                bytes = [.. aes.IV, .. aes.EncryptCbc(bytes, aes.IV)];
            }
            File.WriteAllBytes(FilePath, bytes);
            g_current = null;
        }

        public static PreferencesData Current
        {
            get
            {
                g_current ??= PreferencesData.FromXML(OpenStore().Root);
                return g_current.Value;
            }
        }

        public static void Set(PreferencesData p)
        {
            PreferencesStore store = OpenStore();
            p.ToXML(store);
            store.Save();
            Notify?.Invoke(p);
        }

        public static string? MasterPassword => g_masterPassword;

        /// <summary>
        /// Stores the file again under the new password; an empty one stores it plain.
        /// </summary>
        public static void SetMasterPassword(string p)
        {
            PreferencesStore store = OpenStore();
            g_masterPassword = p == "" ? null : p;
            store.Save();
        }

        /// <summary>
        /// True when the file opens with this password. A plain file (or none) opens with "", so
        /// the program calls this with "" first and asks the user only when that fails.
        /// </summary>
        public static bool SupplyMasterPassword(string p)
        {
            string? password = p == "" ? null : p;
            try
            {
                Load(password);
            }
            catch (Exception e) when (e is CryptographicException || e is XmlException || e is ArgumentException)
            {
                return false;
            }
            g_masterPassword = password;
            g_current = null;
            return true;
        }
    }
}
