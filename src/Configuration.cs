using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.XPath;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// handles xml configuration data access
    /// </summary>
    public class Configuration
    {
        private XmlDocument ConfigurationXml = new XmlDocument();
        private string ConfigFileName = "";

        public Configuration(string configFile)
        {
            ConfigFileName = configFile;
            LoadConfiguration(configFile);
        }
        /// <summary>
        /// Upgrades an older settings file in place. A missing parameter gets its default, and the
        /// file is saved and reloaded after each change.
        /// </summary>
        public void MergeConfiguration()
        {
            // check settings file to see if new parameters were added, 
            // and the settings files is missing the default values for that param
            // add the new parameters if needed
            int LongResponseReadTimeout = GetInt("Settings/Communication/@LongResponseReadTimeout", true);
            // int.MinValue is the "not set" marker from GetInt with nullAllowed. An attribute that
            // exists but is empty takes this path as well.
            if (LongResponseReadTimeout == int.MinValue)
            {
                XmlAttribute attribute = ConfigurationXml.CreateAttribute("LongResponseReadTimeout");
                attribute.Value = "15000";
                XmlNodeList xmlNodeList = ConfigurationXml.SelectNodes("Settings/Communication");
                // Assumes a Settings/Communication element exists. Without it, Item(0) is null and
                // this line throws.
                xmlNodeList.Item(0).Attributes.Append(attribute);
                if (this.GetSetting("Communication/@DeleteReadTimeout", true).Length > 0)
                {
                    // DeleteReadTimeout is removed only during the same upgrade that adds
                    // LongResponseReadTimeout.
                    xmlNodeList.Item(0).Attributes.Remove(xmlNodeList.Item(0).Attributes["DeleteReadTimeout"]);
                }
                this.SaveConfirguration();
                this.Reload();
            }
            // The defaults are set only when LoadCommands is missing or empty. An existing
            // BatchActions element gets them in place, so there is never a second one.
            if (String.IsNullOrEmpty(GetSetting("BatchActions/@LoadCommands", true)))
            {
                XmlNodeList Settings = ConfigurationXml.SelectNodes("Settings");
                XmlNode BatchActions = ConfigurationXml.SelectSingleNode("Settings/BatchActions") ?? ConfigurationXml.CreateElement("BatchActions");
                XmlAttribute LoadCommands = ConfigurationXml.CreateAttribute("LoadCommands");
                LoadCommands.Value = "Read0,Read1,Read2,Read4,Read5,Read6,Read15";
                XmlAttribute UpdateCommands = ConfigurationXml.CreateAttribute("UpdateCommands");
                UpdateCommands.Value = "Write0,Write1,Write2,Write4,Write5,Write6,Write7,Write15";
                BatchActions.Attributes.Append(LoadCommands);
                BatchActions.Attributes.Append(UpdateCommands);
                Settings.Item(0).AppendChild(BatchActions);
                this.SaveConfirguration();
                this.Reload();
            }
        }
        

        /// <summary>
        /// Loads a fresh document from the stored file name, so unsaved in-memory changes are
        /// discarded.
        /// </summary>
        public void Reload()
        {
            ConfigurationXml = new XmlDocument();
            LoadConfiguration(ConfigFileName);
        }
        /// <summary>
        /// Loads XML configuration file
        /// </summary>
        private void LoadConfiguration(string configFile)
        {
            try
            {
                ConfigurationXml.Load(configFile);
            }
            catch (System.IO.IOException ex)
            {
                throw new System.ApplicationException("Configuration XML file not found.",ex);
            }
            catch (System.Xml.XmlException ex)
            {
                throw new System.ApplicationException("Configuration XML is not well formed.",ex);
            }
        }
        /// <summary>
        /// Saves configuration into the file given at the time of object creation
        /// </summary>
        public void SaveConfirguration()
        {
            // Overwrites the file the object was created from.
            ConfigurationXml.Save(ConfigFileName);
        }
        /// <summary>
        /// gets the content of an xml element specified by its path
        /// </summary>
        /// <param name="path">The XML Path of an element</param>
        /// <returns>String value of an elements content</returns>
        internal string GetConfigParameter(string path)
        {
            return GetConfigParameter(path, false);
        }
        /// <summary>
        /// gets the content of an xml element specified by its path
        /// </summary>
        /// <param name="path">The XML Path of an element</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns>String value of an elements content</returns>
        internal string GetConfigParameter(string path, bool nullAllowed)
        {
            try
            {
                XmlNodeList NodeList = ConfigurationXml.SelectNodes(path);
                return NodeList.Item(0).Value;
            }
            catch (XPathException ex)
            {
                if (nullAllowed)
                {
                    return "";
                }
                else
                {
                    throw (new System.ApplicationException("Config: " + path + " is not correct", ex));
                }
            }
            catch (NullReferenceException ex)
            {
                if (nullAllowed)
                {
                    return "";
                }
                else
                {
                    throw (new System.ApplicationException("Config: " + path + " is missing", ex));
                }
            }
        }

        /// <summary>
        /// Only the first matching node is changed. Setting Value on an element node throws
        /// InvalidOperationException, which is not wrapped, so the path should point to an
        /// attribute or a text node.
        /// </summary>
        private void SetConfigParameter(string path, string newValue)
        {
            try
            {
                XmlNodeList NodeList = ConfigurationXml.SelectNodes(path);
                NodeList.Item(0).Value = newValue;

            }
            catch (XPathException ex)
            {
                 throw (new System.ApplicationException("Config: " + path + " is not correct", ex));
                
            }
            catch (NullReferenceException ex)
            {
                throw (new System.ApplicationException("Config: " + path + " is missing", ex));

            }
        }
        /// <summary>
        /// gets a value from the configuration file 
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <returns> string containing a value</returns>
        public string GetSetting(string path)
        {
            return GetSetting(path, false);
        }
        /// <summary>
        /// gets a value from the configuration file 
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns> string containing a value</returns>
        public string GetSetting(string path, bool nullAllowed)
        {
            // Paths are relative to the Settings root. For example, "Communication/@Port" becomes
            // "Settings/Communication/@Port".
            return GetConfigParameter("Settings/" + path, nullAllowed);
        }

        public void SetSetting(string path, string newValue)
        {
            this.SetConfigParameter("Settings/" + path, newValue);
        }

        /// <summary>
        /// gets a value from the configuration file as int
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <returns> value as int</returns>
        internal int GetInt(string path)
        {
            return GetInt(path, false);
        }
        /// <summary>
        /// gets a value from the configuration file as int
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns> value as int</returns>
        internal int GetInt(string path, bool nullAllowed)
        {
            string value = "";
            try
            {
                try
                {
                    value = GetConfigParameter(path);
                }
                catch (ApplicationException ex)
                {
                    if (nullAllowed)
                    {
                        return int.MinValue;
                    }
                    else
                    {
                        throw ex;
                    }
                }
                if (value.Length == 0)
                {
                    if (nullAllowed)
                    {
                        return int.MinValue;
                    }
                }
                return Convert.ToInt32(value);
            }
            catch (Exception ex)
            {
                throw (new System.ApplicationException("Config: Cannot convert config value " + path + " (" + value + ") to int. ",ex));
            }
        }
        /// <summary>
        /// gets a value from the configuration file as int
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <returns> value as int</returns>
        public int GetSettingInt(string path)
        {
            // Strict lookup: a missing setting throws an ApplicationException.
            return GetInt("Settings/" + path);
        }
        /// <summary>
        /// XPath count() over the loaded document. An invalid expression throws an XPathException
        /// from Evaluate, outside the try.
        /// </summary>
        public int GetCount(string path)
        {
            XPathNavigator navigator = ConfigurationXml.CreateNavigator();
            object NodesCountObj = navigator.Evaluate("count(" + path + ")");
            string value = "";
            try
            {
                value = NodesCountObj.ToString();
                return Convert.ToInt32(NodesCountObj);
            }
            catch (Exception ex)
            {
                throw (new System.ApplicationException("Config: Cannot convert config value " + path + " (" + value + ") to int. ", ex));
            }
        }

        /// <summary>
        /// 1-based index among element siblings. For example, a node with two element siblings
        /// before it returns 3.
        /// </summary>
        public int GetPosition(string path)
        {
            return this.GetCount(path + "/preceding-sibling::*") + 1;
        }

        /// <summary>
        /// gets a value from the configuration file as boolean
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <returns> value as boolean</returns>
        public bool GetBoolean(string path)
        {
            return GetBoolean(path, false);
        }
        /// <summary>
        /// gets a value from the configuration file as boolean
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns> value as boolean</returns>
        public bool GetBoolean(string path, bool nullAllowed)
        {
            string value = "";
            try
            {
                value = GetConfigParameter(path, nullAllowed);
                if (nullAllowed && value.Length == 0)
                {
                    return false;
                }
                return Convert.ToBoolean(value);
            }
            catch (InvalidCastException ex)
            {
                throw (new System.ApplicationException("Config: Cannot convert config value " + path + " (" + value + ") to bool. ",ex));
            }
        }

        /// <summary>
        /// Removes only the first matching node. The change stays in memory until
        /// SaveConfirguration is called.
        /// </summary>
        public void RemoveConfigNode(string path)
        {
            try
            {
                XmlNodeList NodeList = ConfigurationXml.SelectNodes(path);
                NodeList.Item(0).ParentNode.RemoveChild(NodeList.Item(0));

            }
            catch (XPathException ex)
            {
                throw (new System.ApplicationException("Config: " + path + " is not correct", ex));

            }
            catch (NullReferenceException ex)
            {
                throw (new System.ApplicationException("Config: " + path + " is missing", ex));

            }
        }

        /// <summary>
        /// Appends a deep copy of the first match as the last child of the same parent, with its ID
        /// attribute set to newID. A node without an ID attribute ends in the "missing" error.
        /// </summary>
        public void CloneConfigNode(string path, string newID)
        {
            try
            {
                XmlNodeList NodeList = ConfigurationXml.SelectNodes(path);
                XmlNode NewNode = NodeList.Item(0).Clone();
                NewNode.Attributes["ID"].Value = newID;
                NodeList.Item(0).ParentNode.AppendChild(NewNode);

            }
            catch (XPathException ex)
            {
                throw (new System.ApplicationException("Config: " + path + " is not correct", ex));

            }
            catch (NullReferenceException ex)
            {
                throw (new System.ApplicationException("Config: " + path + " is missing", ex));

            }
        }
    }
}
