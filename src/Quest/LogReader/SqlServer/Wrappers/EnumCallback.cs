namespace Quest.LogReader.SqlServer.Wrappers
{
    /// <summary>
    /// Called once for each object an enumeration finds; returning false ends the enumeration.
    /// </summary>
    public delegate bool EnumCallback(object data);
}
