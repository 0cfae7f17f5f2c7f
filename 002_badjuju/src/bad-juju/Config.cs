namespace eltero
{
    using System.Xml;

    using UnityEngine;

    /// <summary>
    /// the game's config tree, read from Resources/config.xml: one element per root under &lt;config&gt;,
    /// a sub config is a child element (its Name the "name" attribute, else the element name),
    /// a value is the text of a child element; a missing value reads as "".
    /// </summary>
    public class Config
    {
        static XmlElement s_root;

        XmlElement m_element;

        Config(XmlElement element)
        {
            m_element = element;
        }

        public static Config GetRootConfig(string name)
        {
            if (s_root == null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(((TextAsset)Resources.Load("config")).text);
                s_root = doc.DocumentElement;
            }
            return new Config(s_root).GetSubConfig(name);
        }

        public string Name
        {
            get
            {
                if (m_element == null)
                {
                    return string.Empty;
                }
                return m_element.HasAttribute("name") ? m_element.GetAttribute("name") : m_element.Name;
            }
        }

        /// <summary>
        /// path is one child name or several joined by '/'; never null (missing: an empty config)
        /// </summary>
        public Config GetSubConfig(string path)
        {
            return new Config(m_element != null ? m_element.SelectSingleNode(path) as XmlElement : null);
        }

        public Config[] GetSubConfigs(string path)
        {
            if (m_element == null)
            {
                return new Config[0];
            }
            XmlNodeList nodes = m_element.SelectNodes(path);
            Config[] configs = new Config[nodes.Count];
            for (int i = 0; i < nodes.Count; ++i)
            {
                configs[i] = new Config((XmlElement)nodes[i]);
            }
            return configs;
        }

        /// <summary>
        /// the section of this config for the platform the game runs on
        /// </summary>
        public Config GetPlatform()
        {
            return GetSubConfig(Util.GetPlatform());
        }

        public string GetString(string key)
        {
            XmlNode node = m_element != null ? m_element.SelectSingleNode(key) : null;
            return node != null ? node.InnerText.Trim() : string.Empty;
        }

        public int GetInt(string key)
        {
            int value;
            int.TryParse(GetString(key), out value);
            return value;
        }

        public bool GetBoolean(string key)
        {
            return GetString(key).ToLower() == "true";
        }
    }
}
