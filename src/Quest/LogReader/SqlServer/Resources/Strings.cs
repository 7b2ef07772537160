using System.Resources;

namespace Quest.LogReader.SqlServer.Resources
{
    /// <summary>
    /// The project's resource strings, kept in Strings.resx beside this file.
    /// </summary>
    internal static class Strings
    {
        private static readonly ResourceManager m_resourceManager =
            new ResourceManager("Quest.LogReader.SqlServer.Resources.Strings", typeof(Strings).Assembly);

        public static ResourceManager ResourceManager
        {
            get { return m_resourceManager; }
        }
    }
}
