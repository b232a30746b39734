namespace LicenseChecker.Models
{
    /// <summary>
    /// What is asked: the licence server's address, the program's name there and the user's key.
    /// </summary>
    public class LicenseModel
    {
        public string Url { get; set; }
        public string Bot { get; set; }
        public string Key { get; set; }
    }
}
