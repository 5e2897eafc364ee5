using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Globalization;


namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Reads settings from a general XML file and, when DeviceType is not "0", from a second
    /// device-specific file whose values take precedence over the general ones.
    /// </summary>
    class CommandConfiguration
    {
        private XmlDocument ConfigurationXml = new XmlDocument();
        private string ConfigFileName = "";
        private XmlDocument TypeConfigurationXml = new XmlDocument();
        private string TypeConfigFileName = "";
        private string DeviceType = "0";

        public CommandConfiguration(string configFile, string deviceType)
        {
            DeviceType = deviceType;
            ConfigFileName = configFile;
            LoadConfiguration(ConfigurationXml, configFile);
            if (DeviceType != "0")
            {
                // The device type is inserted before the last dot, so "config.xml" with device
                // type "5" loads "config5.xml". A file name without a dot gives LastIndexOf -1,
                // and Insert then throws.
                TypeConfigFileName = configFile.Insert(configFile.LastIndexOf("."), deviceType);
                LoadConfiguration(TypeConfigurationXml, TypeConfigFileName);
            }

        }
        /// <summary>
        /// Only IOException and XmlException are wrapped in ApplicationException. Any other failure
        /// from Load reaches the caller unchanged.
        /// </summary>
        private void LoadConfiguration(XmlDocument configDocument, string configFile)
        {
            try
            {
                configDocument.Load(configFile);
            }
            catch (System.IO.IOException ex)
            {
                throw new System.ApplicationException("Configuration XML file: " + configFile + " not found.",ex);
            }
            catch (System.Xml.XmlException ex)
            {
                throw new System.ApplicationException("Configuration XML: " + configFile + " is not well formed.",ex);
            }
        }
        /// <summary>
        /// gets the content of an xml element specified by its path
        /// </summary>
        /// <param name="path">The XML Path of an element</param>
        /// <returns>String value of an elements content</returns>
        public string GetConfigParameter(string path)
        {
            return GetConfigParameter(path, false);
        }
        /// <summary>
        /// gets the content of an xml element specified by its path
        /// </summary>
        /// <param name="path">The XML Path of an element</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns>String value of an elements content</returns>
        public string GetConfigParameter(string path, bool nullAllowed)
        {
            XmlNodeList NodeList;
            string value;
            if (DeviceType != "0")
            {
                try
                {
                    NodeList = TypeConfigurationXml.SelectNodes(path);
                    // Item(0) is null when nothing matches, and so is Value for an element node.
                    // Either case raises the NullReferenceException that sends the lookup to the
                    // general file.
                    value = NodeList.Item(0).Value;
                }
                catch (XPathException)
                {
                    value = GetGlobalConfigParameter(path, nullAllowed);
                    
                }
                catch (NullReferenceException)
                {
                    value = GetGlobalConfigParameter(path, nullAllowed);
                }
            }
            else
            {
                return GetGlobalConfigParameter(path, nullAllowed);
            }
            // Reached only in the device-type branch, after either the device value or the general
            // fallback was assigned.
            return value;
        }

        /// <summary>
        /// Reads only the general file, ignoring any device-specific override. When nullAllowed is
        /// true, an invalid or unmatched path yields "" instead of an ApplicationException.
        /// </summary>
        public string GetGlobalConfigParameter(string path, bool nullAllowed)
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
        /// gets a value from the configuration file as int
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <returns> value as int</returns>
        public int GetInt(string path)
        {
            return GetInt(path, false);
        }
        /// <summary>
        /// gets a value from the configuration file as int
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns> value as int</returns>
        public int GetInt(string path, bool nullAllowed)
        {
            string value = "";
            try
            {
                try
                {
                    // The lookup is always strict. nullAllowed is applied here, not passed down,
                    // so a missing value arrives as an ApplicationException.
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
                        // The rethrown exception is caught by the outer handler below and wrapped
                        // again as a conversion error.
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
                // A value with surrounding text or a decimal point fails here and is reported as a
                // conversion error that includes the raw value.
                return Convert.ToInt32(value);
            }
            catch (Exception ex)
            {
                throw (new System.ApplicationException("Config: Cannot convert config value " + path + " (" + value + ") to int. ", ex));
            }
        }

        /// <summary>
        /// gets a value from the configuration file as decimal
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <returns> value as decimal</returns>
        public decimal GetDecimal(string path)
        {
            return GetDecimal(path, false);
        }
        /// <summary>
        /// gets a value from the configuration file as decimal
        /// </summary>
        /// <param name="path"> path to the config value</param>
        /// <param name="nullAllowed"> handling of exception; if the value should be null allowed</param>
        /// <returns> value as decimal</returns>
        public decimal GetDecimal(string path, bool nullAllowed)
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
                        return decimal.MinValue;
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
                        return decimal.MinValue;
                    }
                }
                // The current culture is cloned and its decimal separator forced to ".", so
                // "12.50" parses the same whatever the machine locale. Group separators still
                // follow the current culture.
                CultureInfo ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
                ci.NumberFormat.NumberDecimalSeparator = ".";
                return Convert.ToDecimal(value, ci);
            }
            catch (Exception ex)
            {
                throw (new System.ApplicationException("Config: Cannot convert config value " + path + " (" + value + ") to decimal. ", ex));
            }
        }

        public int GetCount(string path)
        {
            return GetCount(path, false);
        }

        /// <summary>
        /// Counts matches in the device file when a device type is set. When onlyType is true, the
        /// device count is returned as is, including 0, with no fallback to the general file.
        /// </summary>
        public int GetCount(string path, bool onlyType)
        {
            if (DeviceType != "0")
            {
                XPathNavigator navigator = TypeConfigurationXml.CreateNavigator();
                // The path is wrapped in count(), so it must be a node-set expression. An invalid
                // path throws here, outside the try, and is not redirected to the general file.
                object NodesCountObj = navigator.Evaluate("count(" + path + ")");
                try
                {
                    // XPath count() returns a double, and Convert.ToInt32 rounds it to a whole
                    // number.
                    int NodesCount = Convert.ToInt32(NodesCountObj);
                    // A count of 0 in the device file is treated as "not overridden", and the
                    // general file is counted instead.
                    if (NodesCount > 0 || onlyType)
                    {
                        return NodesCount;
                    }
                    else
                    {
                        return GetGlobalCount(path);
                    }
                }
                catch (Exception)
                {
                    if (!onlyType)
                    {
                        return GetGlobalCount(path);
                    }
                    return 0;
                }
            }
            else
            {
                return GetGlobalCount(path);
            }

        }

        /// <summary>
        /// Counts matches in the general file only.
        /// </summary>
        public int GetGlobalCount(string path)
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
        /// Returns the 1-based position among element siblings: the number of preceding element
        /// siblings plus one. For the third child this gives 2 + 1 = 3. The siblings are counted in
        /// the device file when it holds the element, even when there are none, else in the
        /// general file.
        /// </summary>
        public int GetPosition(string path)
        {
            return this.GetCount(path + "/preceding-sibling::*", this.GetCount(path, true) > 0) + 1;
        }
        /// <summary>
        /// True when the path matches at least one node in the device file or, failing that, in the
        /// general file.
        /// </summary>
        public bool Exists(string path)
        {
            return this.GetCount(path) > 0;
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
                // Only InvalidCastException is wrapped here. A FormatException from text such as
                // "yes", and lookup errors, reach the caller as they are.
                throw (new System.ApplicationException("Config: Cannot convert config value " + path + " (" + value + ") to bool. ", ex));
            }
        }
    }
}
