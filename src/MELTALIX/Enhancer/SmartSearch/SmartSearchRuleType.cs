namespace MELTALIX.Enhancer.SmartSearch
{
    /// <summary>
    /// The kind of smart-search criteria: crossing a line, or being in, entering or leaving a field.
    /// </summary>
    public enum SmartSearchRuleType
    {
        Line,
        Field,
        Enter,
        Exit
    }
}
