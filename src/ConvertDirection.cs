namespace RTL
{
    /// <summary>
    /// Forward reorders a line for a left-to-right renderer. Backward keeps the words in reading
    /// order, each word shaped and reversed.
    /// </summary>
    public enum ConvertDirection
    {
        Forward,
        Backward
    }
}
