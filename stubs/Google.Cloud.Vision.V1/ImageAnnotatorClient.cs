// Stand-in for the Google Cloud Vision client, which no registry here serves: only the members
// PaymentService calls. Text is read locally by Debian's `tesseract` command.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Google.Cloud.Vision.V1
{
    public class Image
    {
        public byte[] Content { get; private set; }

        public static Image FromBytes(byte[] bytes) => new Image { Content = bytes };
    }

    public class EntityAnnotation
    {
        public string Description { get; set; }
    }

    public class ImageAnnotatorClient
    {
        /// <summary>
        /// Needs no credentials here, unlike the library, which looks for Google application
        /// credentials to create a client.
        /// </summary>
        public static ImageAnnotatorClient Create() => new ImageAnnotatorClient();

        /// <summary>
        /// The first annotation holds the full text, the rest its words.
        /// </summary>
        public IReadOnlyList<EntityAnnotation> DetectText(Image image)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, image.Content);
                var start = new ProcessStartInfo("tesseract", $"\"{file}\" stdout")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                string text;
                using (Process process = Process.Start(start))
                {
                    process.BeginErrorReadLine();
                    text = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                }
                var annotations = new List<EntityAnnotation>();
                if (text.Length == 0)
                    return annotations;
                annotations.Add(new EntityAnnotation { Description = text });
                // Words are just whitespace-split pieces of the text, without the service's
                // bounding boxes.
                annotations.AddRange(text.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries).Select(word => new EntityAnnotation { Description = word }));
                return annotations;
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
