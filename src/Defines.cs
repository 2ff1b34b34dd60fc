internal struct Defines
{
    /// <summary>
    /// Module name string for this interface set.
    /// </summary>
    public const string ModuleName = "SHREDI";
}
