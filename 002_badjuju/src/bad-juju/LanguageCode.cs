namespace eltero
{
    /// <summary>
    /// the languages the string table can hold (a column of Resources/strings.txt is named by one of these)
    /// </summary>
    public enum LanguageCode
    {
        Unassigned,
        ENG,
        FRA,
        GER,
        GRE,
        POR,
        SPA,
        ZF,
        ZH,
        ja,
        ja_KANA,
    }
}
