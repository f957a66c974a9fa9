/*
 * Checks the Rekognition wrapper's DetectText, which returns the service response as JSON text. It
 * is run against a PNG drawn in memory with known words, and it is also checked for refusing null
 * arguments.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Mibezo.Drareria.Orchestration.Aws.Rekognition;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class RekognitionTests
    {
        static byte[] ImageOf(string text)
        {
            // A 900 by 160 bitmap with 48-point black text on white leaves room for both words on
            // one line.
            using (var bitmap = new Bitmap(900, 160))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 48))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 20, 40);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void DetectTextGivesTheLinesAndWordsOfTheImage()
        {
            var json = JObject.Parse(new AwsRekognition().DetectText("key", "secret", "us-east-1", ImageOf("HELLO WORLD")));

            var detections = (JArray)json["TextDetections"];
            // Detections list the line first, then its words, so HELLO is at index 1 and WORLD at
            // index 2; a word's ParentId names its line, whose Id is 0.
            Assert.Equal("HELLO WORLD", (string)detections[0]["DetectedText"]);
            Assert.Equal("LINE", (string)detections[0]["Type"]["Value"]);
            Assert.Equal("WORLD", (string)detections[2]["DetectedText"]);
            Assert.Equal(0, (int)detections[2]["ParentId"]);
            // The JSON also carries the HTTP status and a non-empty request id from the response
            // metadata.
            Assert.Equal(200, (int)json["HttpStatusCode"]);
            Assert.NotEmpty((string)json["ResponseMetadata"]["RequestId"]);
        }

        [Fact]
        public void DetectTextRefusesNullArguments()
        {
            var rekognition = new AwsRekognition();

            // The image, the key and the region are each checked for null on their own.
            Assert.Throws<ArgumentNullException>(() => rekognition.DetectText("key", "secret", "us-east-1", null));
            Assert.Throws<ArgumentNullException>(() => rekognition.DetectText(null, "secret", "us-east-1", new byte[1]));
            Assert.Throws<ArgumentNullException>(() => rekognition.DetectText("key", "secret", null, new byte[1]));
        }
    }
}
