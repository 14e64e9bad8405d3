/*
 * Maps the scriptingRegisteredDataSources section of the exe config onto typed classes through
 * System.Configuration. The section holds a default collection whose elements each give a name, an
 * assembly and a class name, all required. GetConfig is the entry point, and the collection keys
 * its elements by name.
 */
using System.Configuration;

namespace DM.Library
{
    /// <summary>
    /// The config section scriptingRegisteredDataSources: one element per data-source plug-in,
    /// naming its assembly and class.
    /// </summary>
    public class ScriptingRegisteredDataSourcesConfig : ConfigurationSection
    {
        public const string SectionName = "scriptingRegisteredDataSources";

        /// <summary>The section of the exe's config, or an empty one when it is not there.</summary>
        public static ScriptingRegisteredDataSourcesConfig GetConfig()
        {
            // GetSection returns null when there is no such section, and the fallback then gives a
            // section whose Datasources has no elements, so callers need not test for null.
            return (ScriptingRegisteredDataSourcesConfig)ConfigurationManager.GetSection(SectionName)
                ?? new ScriptingRegisteredDataSourcesConfig();
        }

        [ConfigurationProperty("datasources", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(DataSourceConfigCollection))]
        public DataSourceConfigCollection Datasources
        {
            get { return (DataSourceConfigCollection)this["datasources"]; }
        }
    }

    public class DataSourceConfigCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DataSourceConfigElement();
        }

        /// <summary>
        /// Keying by Name lets the base collection tell elements apart, so two elements with the
        /// same name clash as duplicates.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DataSourceConfigElement)element).Name;
        }
    }

    public class DataSourceConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name { get { return (string)this["name"]; } }

        [ConfigurationProperty("assembly", IsRequired = true)]
        public string Assembly { get { return (string)this["assembly"]; } }

        [ConfigurationProperty("classname", IsRequired = true)]
        public string Classname { get { return (string)this["classname"]; } }
    }
}
