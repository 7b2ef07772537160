namespace Quest.LogReader.SqlServer.PL
{
    /// <summary>
    /// How a cmdlet signs in to SQL Server. Several names stand for one mode, because the cmdlets
    /// were written with different ones; the help texts offer Windows, SQLServer and Predefined.
    /// </summary>
    public enum AuthMode
    {
        /// <summary>Not given: the cmdlets prompt for a mode.</summary>
        None = 0,
        Prompt = None,

        /// <summary>Windows authentication.</summary>
        Windows = 1,
        NTAuth = Windows,

        /// <summary>SQL Server login and password.</summary>
        SQLServer = 2,
        SQLAuth = SQLServer,
        Native = SQLServer,

        /// <summary>Sign-in details of a server registered in the configuration file.</summary>
        Predefined = 3,
        ConfigFile = Predefined
    }
}
