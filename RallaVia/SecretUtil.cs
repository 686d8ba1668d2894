using log4net;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace RallaVia
{
    /// <summary>
    /// Turns the settings into AES-encoded JSON and back, so that setting.json holds no plain-text
    /// password.
    /// </summary>
    static class SecretUtil
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string SettingKey = "RallaVia.ControlPanel.Setting";

        public static string EncodeTo(object obj)
        {
            string json = JsonConvert.SerializeObject(obj);
            return new AES256Cipher().EncodeToBase64String(json, SettingKey, null);
        }

        /// <summary>
        /// Returns null for text that does not decode, so that callers fall back to defaults.
        /// </summary>
        public static T DecodeFrom<T>(string text) where T : class
        {
            try
            {
                string json = new AES256Cipher().DecodeFromBase64String(text.Trim(), SettingKey, null);
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                log.Error("Failed to decode setting, " + ex.Message);
                return null;
            }
        }
    }
}
