using System;
using System.IO;
using System.Xml;

namespace SIPPBXv3
{
    /// <summary>
    /// Reads sippbxv3.xml, the file beside the programs that says where the configuration is kept
    /// and, for a database, how to reach it (its &lt;Database&gt; section).
    /// </summary>
    public static class SIPPBXCFG
    {
        /// <summary>
        /// Returns 0 when the file is missing or cannot be read, 1 when the configuration is in a
        /// database (pbx.db_set then holds the connection settings, not yet connected), 2 when the
        /// file names the registry and 3 when it names XML. ConfigType defaults to DB, and each
        /// missing Database element keeps the DBServerSetting default.
        /// </summary>
        public static int LoadConfigFromXML(string path, SIPPBX pbx, SIPPBXLog log)
        {
            if (!File.Exists(path))
                return 0;
            try
            {
                XmlDocument doc = new XmlDocument();
                using (StreamReader sr = new StreamReader(path))
                {
                    doc.Load(sr);
                }
                XmlNode root = doc.DocumentElement;
                string cfgType = GetText(root, "ConfigType", "DB").ToUpper();
                if (cfgType == "REGISTRY")
                    return 2;
                if (cfgType == "XML")
                    return 3;

                DBServerSetting db_set = new DBServerSetting();
                XmlNode db = root.SelectSingleNode("Database");
                db_set.dbType = Convert.ToInt32(GetText(db, "Type", db_set.dbType.ToString()));
                db_set.sDBServer = GetText(db, "Server", db_set.sDBServer);
                db_set.sDBName = GetText(db, "Name", db_set.sDBName);
                db_set.authType = Convert.ToInt32(GetText(db, "AuthType", db_set.authType.ToString()));
                db_set.sUserName = GetText(db, "UserName", db_set.sUserName);
                db_set.sPassword = GetText(db, "Password", db_set.sPassword);
                pbx.db_set = db_set;
                return 1;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.LogoutText("Cannot read " + path + ": " + ex.Message);
                return 0;
            }
        }

        private static string GetText(XmlNode parent, string name, string def)
        {
            XmlNode node = (parent == null) ? null : parent.SelectSingleNode(name);
            return (node == null) ? def : node.InnerText.Trim();
        }
    }
}
