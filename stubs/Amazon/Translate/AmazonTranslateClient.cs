// Stand-in for the AWS Translate client and its TranslateText models (AWSSDK.Translate is not
// served here). No network: the text goes through apertium (Debian apertium, apertium-en-es) on
// this machine; a language pair with no apertium mode is refused as the service refuses one.
using System.Globalization;
using Amazon.Runtime;
using Amazon.Translate.Model;

namespace Amazon.Translate
{
    public class AmazonTranslateClient : System.IDisposable
    {
        public AmazonTranslateClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        // Disposable as the service client is; the stand-in holds no connection to release.
        public void Dispose()
        {
        }

        public TranslateTextResponse TranslateText(TranslateTextRequest request)
        {
            var mode = ModeCode(request.SourceLanguageCode) + "-" + ModeCode(request.TargetLanguageCode);
            var output = ExternalTool.Run("apertium", "-u " + mode, request.Text, out int exitCode, out string error);
            if (exitCode != 0)
            {
                throw new UnsupportedLanguagePairException("Unsupported language pair: " + request.SourceLanguageCode + " to " + request.TargetLanguageCode + ".");
            }
            return new TranslateTextResponse
            {
                TranslatedText = output.Trim(),
                SourceLanguageCode = request.SourceLanguageCode,
                TargetLanguageCode = request.TargetLanguageCode
            };
        }

        // Apertium names its modes by three-letter codes (eng-spa); the service takes two-letter ones.
        static string ModeCode(string code)
        {
            try
            {
                return CultureInfo.GetCultureInfo(code).ThreeLetterISOLanguageName;
            }
            catch (CultureNotFoundException)
            {
                return code;
            }
        }
    }
}

namespace Amazon.Translate.Model
{
    public class TranslateTextRequest
    {
        public string SourceLanguageCode { get; set; }
        public string TargetLanguageCode { get; set; }
        public string Text { get; set; }
    }

    public class TranslateTextResponse : AmazonWebServiceResponse
    {
        public string SourceLanguageCode { get; set; }
        public string TargetLanguageCode { get; set; }
        public string TranslatedText { get; set; }
    }

    public class UnsupportedLanguagePairException : AmazonServiceException
    {
        public UnsupportedLanguagePairException(string message) : base(message) { }
    }
}
