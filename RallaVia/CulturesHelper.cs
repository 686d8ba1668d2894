using System.Globalization;
using System.Threading;

namespace RallaVia
{
    static class CulturesHelper
    {
        /// <summary>
        /// Later resource lookups, from the strongly typed class or the current thread, use the
        /// given culture.
        /// </summary>
        public static void ChangeCulture(CultureInfo culture)
        {
            Properties.Resources.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
