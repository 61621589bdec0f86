using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Cloud.Vision.V1;
using Image = Google.Cloud.Vision.V1.Image;

namespace PaymentService
{
    /// <summary>
    /// Reads number plates from a frame through Google Cloud Vision text detection.
    /// </summary>
    public class GoogleVision
    {
        private static readonly Regex Plate = new Regex("^(?=.*[A-Z])(?=.*[0-9])[A-Z0-9]{2,10}$");

        private ImageAnnotatorClient client;

        /// <summary>
        /// Returns each line of the detected text that, upper-cased with spaces removed, is 2 to 10
        /// letters and digits with at least one of each.
        /// </summary>
        public IEnumerable<string> AnalyzeImage(Bitmap frame)
        {
            if (client == null)
                client = ImageAnnotatorClient.Create();
            byte[] bytes;
            using (MemoryStream stream = new MemoryStream())
            {
                frame.Save(stream, ImageFormat.Png);
                bytes = stream.ToArray();
            }
            var annotations = client.DetectText(Image.FromBytes(bytes));
            string text = annotations.FirstOrDefault()?.Description ?? "";
            return text.Split('\n')
                .Select(line => line.ToUpperInvariant().Replace(" ", "").Trim())
                .Where(line => Plate.IsMatch(line))
                .ToList();
        }
    }
}
