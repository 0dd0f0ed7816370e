/*
 * Provides typed, validated settings read from the "StaticKeysSection" configuration section: form
 * captions, thread-count limits, a logon flag, and the initial keystore and .asc file names. The
 * section is loaded once into a static field that all callers share. Each property reads and
 * writes the base class indexer under its attribute name. That lets the default and validator
 * attributes on the property govern that key.
 */
using System.Configuration;

namespace pfPgpKeyStoreManager
{
    public class StaticKeysSection : ConfigurationSection
    {
        /// <summary>
        /// Loaded once, when the type is first used. It is null if the section is missing from the
        /// config file or maps to a different type.
        /// </summary>
        private static StaticKeysSection settings = ConfigurationManager.GetSection("StaticKeysSection") as StaticKeysSection;

        public static StaticKeysSection Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Fails validation if it is longer than 1024 characters or contains any listed character.
        /// </summary>
        [ConfigurationProperty("MainFormCaption", IsRequired = true, DefaultValue = "pfPgpKeyStoreManager")]
        [StringValidator(MinLength = 0, MaxLength = 1024, InvalidCharacters = @"~!@#$%^&*()[]{}/;’\""|\\")]
        public string MainFormCaption
        {
            get { return (string) this["MainFormCaption"]; }
            set { this["MainFormCaption"] = value; }
        }

        [ConfigurationProperty("PopUpFormCaption", IsRequired = true, DefaultValue = "pfPgpKeyStoreManager")]
        [StringValidator(MinLength = 0, MaxLength = 1024, InvalidCharacters = @"~!@#$%^&*()[]{}/;’\""|\\")]
        public string PopUpFormCaption
        {
            get { return (string) this["PopUpFormCaption"]; }
            set { this["PopUpFormCaption"] = value; }
        }

        /// <summary>
        /// The accepted range is 1 to 25. An out-of-range value fails validation instead of being
        /// clamped.
        /// </summary>
        [IntegerValidator(MinValue = 1, MaxValue = 25)]
        [ConfigurationProperty("MinAppThreads", DefaultValue = 1, IsRequired = false)]
        public int MinAppThreads
        {
            get { return (int) this["MinAppThreads"]; }
            set { this["MinAppThreads"] = value; }
        }

        /// <summary>
        /// The range of 1 to 200 is checked on its own. Nothing here ties it to MinAppThreads.
        /// </summary>
        [IntegerValidator(MinValue = 1, MaxValue = 200)]
        [ConfigurationProperty("MaxAppThreads", DefaultValue = 1, IsRequired = false)]
        public int MaxAppThreads
        {
            get { return (int) this["MaxAppThreads"]; }
            set { this["MaxAppThreads"] = value; }
        }

        [ConfigurationProperty("RequireLogon", DefaultValue = false, IsRequired = false)]
        public bool RequireLogon
        {
            get { return (bool) this["RequireLogon"]; }
            set { this["RequireLogon"] = value; }
        }

        /// <summary>
        /// Unlike the other string settings, this one has no validator on length or characters.
        /// </summary>
        [ConfigurationProperty("ValidBooleanValues", IsRequired = true, DefaultValue = "Application Options")]
        public string ValidBooleanValues
        {
            get { return (string) (this["ValidBooleanValues"]); }
            set { (this["ValidBooleanValues"]) = value; }
        }

        /// <summary>
        /// Both slash and backslash are in the invalid set, so a value that includes a directory
        /// path fails validation.
        /// </summary>
        [ConfigurationProperty("InitKeyStore", IsRequired = true, DefaultValue = "Local.KeystoreXXX")]
        [StringValidator(MinLength = 0, MaxLength = 1024, InvalidCharacters = @"~!@#$%^&*()[]{}/;’\""|\\")]
        public string InitKeyStore
        {
            get { return (string) this["InitKeyStore"]; }
            set { this["InitKeyStore"] = value; }
        }
        
        [ConfigurationProperty("InitAscFiles", IsRequired = true, DefaultValue = "userx.asc")]
        [StringValidator(MinLength = 0, MaxLength = 1024, InvalidCharacters = @"~!@#$%^&*()[]{}/;’\""|\\")]
        public string InitAscFiles
        {
            get { return (string)this["InitAscFiles"]; }
            set { this["InitAscFiles"] = value; }
        }        
    }
}
