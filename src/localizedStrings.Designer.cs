/*
 * Strongly typed access to the localizedStrings resource (localizedStrings.resx and its German
 * satellite localizedStrings.de.resx). The designer reads the help text from here, and
 * ResourcenLoader takes the ResourceManager for every other text and the icon.
 */
namespace ZenroTix
{
    internal class localizedStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Created on first use. It looks up the current UI culture of the calling thread and
        /// falls back to the neutral texts.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("ZenroTix.localizedStrings", typeof(localizedStrings).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Plain help text of the Help tab.
        /// </summary>
        internal static string rtfHelp
        {
            get
            {
                return ResourceManager.GetString("rtfHelp");
            }
        }
    }
}
