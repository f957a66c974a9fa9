// Stand-in for the AWS Rekognition client and its DetectText models (AWSSDK.Rekognition is not
// served here). No network: the image is read by tesseract (Debian tesseract-ocr) on this machine,
// and its TSV output becomes the LINE and WORD detections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Amazon.Rekognition.Model;
using Amazon.Runtime;

namespace Amazon.Rekognition
{
    public class TextTypes : ConstantClass
    {
        public static readonly TextTypes LINE = new TextTypes("LINE");
        public static readonly TextTypes WORD = new TextTypes("WORD");

        public TextTypes(string value) : base(value) { }
    }

    public class AmazonRekognitionClient : IDisposable
    {
        /// <summary>
        /// The credentials and region are ignored, unlike in the SDK client, which uses them to
        /// sign and address its requests.
        /// </summary>
        public AmazonRekognitionClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        // Disposable as the service client is; the stand-in holds no connection to release.
        public void Dispose()
        {
        }

        public DetectTextResponse DetectText(DetectTextRequest request)
        {
            var file = Path.GetTempFileName();
            try
            {
                using (var output = File.Create(file))
                {
                    request.Image.Bytes.CopyTo(output);
                }
                var tsv = ExternalTool.Run("tesseract", "\"" + file + "\" stdout tsv", null, out int exitCode, out string error);
                if (exitCode != 0)
                {
                    throw new AmazonServiceException("Unable to read the image: " + error.Trim());
                }
                return FromTsv(tsv);
            }
            finally
            {
                File.Delete(file);
            }
        }

        static DetectTextResponse FromTsv(string tsv)
        {
            // Columns: level page block par line word left top width height conf text; level 5 is a word.
            var words = tsv.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t'))
                .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
                .Select(c => new { Line = c[1] + "." + c[2] + "." + c[3] + "." + c[4], Text = c[11].Trim(), Conf = float.Parse(c[10], CultureInfo.InvariantCulture) })
                .ToList();
            var lines = words.GroupBy(w => w.Line).ToList();
            var response = new DetectTextResponse { HttpStatusCode = System.Net.HttpStatusCode.OK, ResponseMetadata = new ResponseMetadata { RequestId = Guid.NewGuid().ToString() } };
            int lineId = 0, wordId = lines.Count;
            foreach (var line in lines)
            {
                response.TextDetections.Add(new TextDetection { Id = lineId, Type = TextTypes.LINE, DetectedText = string.Join(" ", line.Select(w => w.Text)), Confidence = line.Average(w => w.Conf) });
                foreach (var word in line)
                {
                    response.TextDetections.Add(new TextDetection { Id = wordId++, ParentId = lineId, Type = TextTypes.WORD, DetectedText = word.Text, Confidence = word.Conf });
                }
                lineId++;
            }
            return response;
        }
    }
}

namespace Amazon.Rekognition.Model
{
    /// <summary>
    /// Only in-memory bytes are accepted; the SDK's Image can also name an S3Object, which this
    /// stub has no member for.
    /// </summary>
    public class Image
    {
        public MemoryStream Bytes { get; set; }
    }

    public class DetectTextRequest
    {
        public Image Image { get; set; }
    }

    public class DetectTextResponse : AmazonWebServiceResponse
    {
        public List<TextDetection> TextDetections { get; set; } = new List<TextDetection>();
    }

    /// <summary>
    /// Unlike the SDK class, this one has no Geometry, so detections carry no bounding box or
    /// polygon.
    /// </summary>
    public class TextDetection
    {
        public string DetectedText { get; set; }
        public TextTypes Type { get; set; }
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public float Confidence { get; set; }
    }
}
