using HelpDesk.BusinessLayer;

using System.Resources;

namespace HelpDesk.Resources
{
    public static class LangStringsUtils
    {
        /// <summary>
        /// Gets the resource string with the culture configured for the given instance.
        /// </summary>
        public static string Get(this ResourceManager resManager, string name, int instanceId)
        {
            // The culture is resolved on every call, so a change to the instance's settings
            // applies to the next lookup.
            var culture = Settings.Get(instanceId).GetCulture();

            // ResourceManager falls back to parent and neutral cultures, returning null when no
            // resource set has the name.
            return resManager.GetString(name, culture);
        }
    }
}
