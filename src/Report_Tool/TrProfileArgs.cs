namespace Report_Tool
{
    /// <summary>
    /// The account kept in info.json.
    /// </summary>
    public class TrProfileArgs
    {
        public string ServerURL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Numbered from 1, as PromptGetLanguage casts the number chosen. Only English resources ship.
    /// </summary>
    public enum UILanguage
    {
        English = 1,
    }
}
