using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LicenseChecker.Models;

namespace LicenseChecker
{
    /// <summary>
    /// Asks the licence server whether a key is active for a program. Only the server's answer
    /// can make it active.
    /// </summary>
    public static class LicenseChecker
    {
        /// <summary>
        /// POSTs {"Bot","Key"} as JSON to model.Url and reads {"Active","ErrorMessage"} back. An
        /// unreachable server or a failed request reads as inactive, its error as the message.
        /// </summary>
        public static async Task<ResponseModel> CheckLicenseStatus(LicenseModel model)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var body = new StringContent(JsonConvert.SerializeObject(new { model.Bot, model.Key }), Encoding.UTF8, "application/json");
                    using (var response = await client.PostAsync(model.Url, body))
                    {
                        var text = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                            return new ResponseModel() { Active = false, ErrorMessage = "license server answered " + (int)response.StatusCode + " " + response.ReasonPhrase };
                        var result = JsonConvert.DeserializeObject<ResponseModel>(text);
                        if (result == null) return new ResponseModel() { Active = false, ErrorMessage = "license server gave no answer" };
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResponseModel() { Active = false, ErrorMessage = "cannot check the license: " + ex.GetBaseException().Message };
            }
        }
    }
}
