/*
 * Translates one piece of text with Amazon Translate. Each TranslateText call builds fresh
 * key-pair credentials and a client for the named region, sends a single request, and disposes the
 * client when the method returns.
 */
using Amazon.Runtime;
using Amazon.Translate;
using Amazon.Translate.Model;
using System;

namespace Mibezo.Drareria.Orchestration.Aws.Translator
{
   
    [Serializable]
    public class AwsTranslator
    {
        private static AmazonTranslateClient GetAwsClient(AWSCredentials creds, string Region)
        {
            // The region is looked up by its system name, such as "us-east-1".
            return new AmazonTranslateClient(creds, Amazon.RegionEndpoint.GetBySystemName(Region));
        }
        private static AWSCredentials GetAwsCredentials(string accessKey, string secretKey)
        {
            return new BasicAWSCredentials(accessKey, secretKey);
        }
        public string TranslateText(string accessKey, string secretKey, string region, string sourceLanguage, string targetLanguange, string text)
        {
            var awsCredentials = GetAwsCredentials(accessKey, secretKey);
            using var awsClient = GetAwsClient(awsCredentials, region);
            var translateTextRequest = new TranslateTextRequest
            {
                SourceLanguageCode = sourceLanguage,
                TargetLanguageCode = targetLanguange,
                Text = text
            };
            // The call blocks until the service replies, and nothing here catches service errors,
            // so they reach the caller.
            var translateTextResponse = awsClient.TranslateText(translateTextRequest);
            return translateTextResponse.TranslatedText;
        }
    }

}
