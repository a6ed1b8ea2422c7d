namespace RTL
{
    /// <summary>
    /// The digits a conversion gives. Context keeps digits as typed, English gives Latin digits,
    /// and Arabic and Farsi give Eastern digits.
    /// </summary>
    public enum NumberFormat
    {
        Context,
        English,
        Arabic,
        Farsi
    }
}
