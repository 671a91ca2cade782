/*
 * Reads the settings file line by line in the constructor and writes it back whole with save. Keys
 * are matched by reflection against public properties that have public setters, with values
 * converted to the property's type. A key with a dot goes to the URL configuration named before
 * its last dot, which is created on first sight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace org.fentetix.cmcf.aum.dm
{
    /// <summary>
    /// The update manager's settings file: "key=value" lines for the public settable properties,
    /// "name.key=value" for those of a named URL configuration, and "CurrentConfiguration=name" for the
    /// one selected.
    /// </summary>
    public class AUMConfiguration
    {
        private const String CURRENT_CONFIGURATION_KEY = "CurrentConfiguration";

        private String myPath;
        private List<AUMUrlConfiguration> myUrlConfigurations = new List<AUMUrlConfiguration>();
        /// <summary>
        /// Stays null until the file or SetCurrentConfiguration sets it; SelectedConfiguration is
        /// null meanwhile.
        /// </summary>
        private String myCurrentConfigurationName = null;

        /* Loads the file when it exists. */
        public AUMConfiguration(String path)
        {
            myPath = path;
            // With no file, every setting stays null and no URL configuration exists; save will
            // create the file.
            if (!File.Exists(path))
            {
                return;
            }

            foreach (String line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }
                String key = line.Substring(0, separator).Trim();
                String value = line.Substring(separator + 1).Trim();
                // The last dot is used, so names may contain dots: "a.b.VersionURL" belongs to
                // configuration "a.b".
                int nameEnd = key.LastIndexOf('.');
                // The selection key is checked before the dot split, so it never becomes a
                // property.
                if (key == CURRENT_CONFIGURATION_KEY)
                {
                    myCurrentConfigurationName = value;
                }
                else if (nameEnd < 0)
                {
                    setSetting(this, key, value);
                }
                else
                {
                    String name = key.Substring(0, nameEnd);
                    // Lines of one configuration need not be adjacent; later lines find the
                    // instance the first one created.
                    if (getConfiguration(name) == null)
                    {
                        AddConfiguration(new AUMUrlConfiguration(name));
                    }
                    setSetting(getConfiguration(name), key.Substring(nameEnd + 1), value);
                }
            }
        }

        public String UpdateDirectory { get; set; }

        public String StagingDirectory { get; set; }

        public String ClientApplicationRoot { get; set; }

        public String BootstrapMetaManifestURL { get; set; }

        public String BootstrapManifestURL { get; set; }

        public String BootstrapVersionURL { get; set; }

        /* The URL configuration named by CurrentConfiguration, or null. */
        public AUMUrlConfiguration SelectedConfiguration
        {
            get { return getConfiguration(myCurrentConfigurationName); }
        }

        public void AddConfiguration(AUMUrlConfiguration configuration)
        {
            // Names are not checked for duplicates; lookups return the first match.
            myUrlConfigurations.Add(configuration);
        }

        public void SetCurrentConfiguration(String name)
        {
            myCurrentConfigurationName = name;
        }

        public void save()
        {
            List<String> lines = new List<String>();
            // Six string properties qualify here; SelectedConfiguration has no setter and is
            // skipped.
            addSettings(lines, "", this);
            foreach (AUMUrlConfiguration configuration in myUrlConfigurations)
            {
                // Name has a private setter, so it is not written as a key; it returns through the
                // prefix instead.
                addSettings(lines, configuration.Name + ".", configuration);
            }
            if (myCurrentConfigurationName != null)
            {
                lines.Add(CURRENT_CONFIGURATION_KEY + "=" + myCurrentConfigurationName);
            }
            // The whole file is replaced, so lines without a matching property are not kept.
            File.WriteAllLines(myPath, lines);
        }

        private AUMUrlConfiguration getConfiguration(String name)
        {
            return myUrlConfigurations.Find(configuration => configuration.Name == name);
        }

        /* A setting is a public property with a public setter; unknown keys are skipped. */
        private static void setSetting(Object target, String key, String value)
        {
            // The lookup is by exact, case-sensitive property name.
            PropertyInfo property = target.GetType().GetProperty(key);
            if (property != null && property.GetSetMethod() != null)
            {
                // Convert.ChangeType parses text such as "30000" into an int; non-numeric text
                // throws and aborts loading.
                property.SetValue(target, Convert.ChangeType(value, property.PropertyType));
            }
        }

        private static void addSettings(List<String> lines, String prefix, Object source)
        {
            foreach (PropertyInfo property in source.GetType().GetProperties())
            {
                if (property.GetSetMethod() != null)
                {
                    // A null value is written as "key=" and loads back as an empty string.
                    lines.Add(prefix + property.Name + "=" + property.GetValue(source));
                }
            }
        }
    }
}
