namespace DataMan
{
    /// <summary>
    /// A three-way option where UseDefault (-2) sits beside True and False.
    /// </summary>
    public enum TriState
    {
        UseDefault = -2,
        True = -1,
        False = 0,
    }
}
