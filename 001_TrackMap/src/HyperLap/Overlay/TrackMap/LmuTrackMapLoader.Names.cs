using System.Linq;

namespace HyperLap.Overlay.TrackMap
{
    public sealed partial class LmuTrackMapLoader
    {
        /// <summary>
        /// Upper-case letters and digits only, so "Circuit de Spa-Francorchamps" becomes
        /// "CIRCUITDESPAFRANCORCHAMPS"; null and blank give an empty string.
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }
    }
}
