/*
 * Hands the localised texts and the icon of the localizedStrings resource to the form, the list
 * manager, the firmware search and the device handlers. Texts come in the current UI culture of
 * the calling thread, which is why the worker threads set that culture before they log.
 */
using System.Drawing;

namespace ZenroTix
{
    public static class ResourcenLoader
    {
        /// <summary>
        /// Returns the text stored under key, or null when no such key exists.
        /// </summary>
        public static string GetString(string key)
        {
            return localizedStrings.ResourceManager.GetString(key);
        }

        /// <summary>
        /// Returns the icon stored under key, e.g. "Icon" for the main window.
        /// </summary>
        public static Icon GetIcon(string key)
        {
            return (Icon)localizedStrings.ResourceManager.GetObject(key);
        }
    }
}
