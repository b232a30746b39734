/*
 * The licence server's answer, read from its JSON reply; a failed check comes back inactive with a
 * message.
 */
namespace LicenseChecker.Models
{
    public class ResponseModel
    {
        /// <summary>
        /// When false, the engine's run ends before any profile opens.
        /// </summary>
        public bool Active { get; set; }
        public string ErrorMessage { get; set; }
    }
}
