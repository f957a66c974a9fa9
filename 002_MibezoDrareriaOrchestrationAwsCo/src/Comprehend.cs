/*
 * Sends text to Amazon Comprehend to find its dominant language, named entities, key phrases or
 * sentiment, and copies each SDK response into the plain result classes declared below. Each
 * public method builds credentials from an access key and secret key and opens a client for the
 * named region. It then sends one synchronous request and disposes the client when it returns. No
 * state is kept between calls, so the methods can be called in any order. List results become
 * arrays sized to the response count and filled index by index.
 */
using Amazon.Comprehend;
using Amazon.Comprehend.Model;
using Amazon.Runtime;
using System;

namespace Mibezo.Drareria.Orchestration.Aws.Comprehend
{
    [Serializable]
    public class Comprehend
    {
        /// <summary>
        /// Method to Get Aws Client
        /// </summary>
        private static AmazonComprehendClient GetAwsClient(AWSCredentials awscredential, string Region)
        {
            // The region string is resolved by system name, such as "us-east-1", to pick the
            // endpoint the client talks to.
            return new AmazonComprehendClient(awscredential, Amazon.RegionEndpoint.GetBySystemName(Region));
        }

        /// <summary>
        /// Method to Get Aws Credentials
        /// </summary>
        private static AWSCredentials GetAwsCredentials(string accessKey, string secretKey)
        {
            // Builds fresh key-pair credentials on every call; nothing is cached between requests.
            return new BasicAWSCredentials(accessKey, secretKey);
        }

        /// <summary>
        /// Takes no language code because the service itself determines the language from the text.
        /// </summary>
        public DetectDominantLanguage DetectDominantLanguage(string accessKey, string secretKey, string region, string text)
        {
            using AmazonComprehendClient comprehendClient = GetAwsClient(GetAwsCredentials(accessKey, secretKey), region);

            DetectDominantLanguageRequest detectDominantLanguage = new DetectDominantLanguageRequest()
            {
                Text = text
            };
            var response = comprehendClient.DetectDominantLanguage(detectDominantLanguage);
            DetectDominantLanguage detectDominantLanguages = new DetectDominantLanguage();
            // The array length comes from the response count, so the loop copies each returned
            // language; if Comprehend returns two candidates, indices 0 and 1 are filled.
            detectDominantLanguages.Languages = new Language[response.Languages.Count];

            for (int i = 0; i < detectDominantLanguages.Languages.Length; i++)
            {
                detectDominantLanguages.Languages[i] = new Language()
                {
                    LanguageCode = response.Languages[i].LanguageCode,
                    Score = response.Languages[i].Score
                };
            }

            return detectDominantLanguages;
        }

        /// <summary>
        /// languageCode is sent unchanged, so it could be a LanguageCode taken from
        /// DetectDominantLanguage's result.
        /// </summary>
        public DetectEntities DetectEntities(string accessKey, string secretKey, string region, string languageCode, string text)
        {
            using AmazonComprehendClient comprehendClient = GetAwsClient(GetAwsCredentials(accessKey, secretKey), region);
            DetectEntitiesRequest req = new DetectEntitiesRequest();
            req.Text = text;
            req.LanguageCode = languageCode;
            // The call blocks until the service replies; nothing here catches exceptions, so any
            // error thrown by the SDK reaches the caller.
            var response = comprehendClient.DetectEntities(req);

            DetectEntities detectEntities = new DetectEntities()
            {
                Entities = new Entity[response.Entities.Count]
            };

            for (int i = 0; i < detectEntities.Entities.Length; i++)
            {
                // Offsets are copied as the service reports them, marking where the entity sits in
                // the input text; Type is stored as the string Value of the SDK's entity type
                // constant.
                detectEntities.Entities[i] = new Entity()
                {
                    BeginOffset = response.Entities[i].BeginOffset,
                    Score = response.Entities[i].Score,
                    EndOffset = response.Entities[i].EndOffset,
                    Text = response.Entities[i].Text,
                    Type = response.Entities[i].Type.Value
                };
            }

            return detectEntities;

        }

        public DetectKeyPhrases DetectKeyPhrases(string accessKey, string secretKey, string region, string languageCode, string text)
        {
            using AmazonComprehendClient comprehendClient = GetAwsClient(GetAwsCredentials(accessKey, secretKey), region);
            DetectKeyPhrasesRequest detectKeyPhrasesRequest = new DetectKeyPhrasesRequest();
            detectKeyPhrasesRequest.Text = text;
            detectKeyPhrasesRequest.LanguageCode = languageCode;
            DetectKeyPhrasesResponse response = comprehendClient.DetectKeyPhrases(detectKeyPhrasesRequest);

            DetectKeyPhrases detectKeyPhrases = new DetectKeyPhrases()
            {
                KeyPhrases = new Keyphras[response.KeyPhrases.Count]
            };

            // This uses the same copy pattern as entities, but key phrases carry no type field, so
            // only text, offsets and score are kept.
            for (int i = 0; i < detectKeyPhrases.KeyPhrases.Length; i++)
            {
                detectKeyPhrases.KeyPhrases[i] = new Keyphras()
                {
                    BeginOffset = response.KeyPhrases[i].BeginOffset,
                    Score = response.KeyPhrases[i].Score,
                    EndOffset = response.KeyPhrases[i].EndOffset,
                    Text = response.KeyPhrases[i].Text
                };
            }

            return detectKeyPhrases;

        }

        /// <summary>
        /// Returns the overall label together with the four per-class scores from one request.
        /// </summary>
        public DetectSentiment DeteSentiment(string accessKey, string secretKey, string region, string languageCode, string text)
        {
            using AmazonComprehendClient comprehendClient = GetAwsClient(GetAwsCredentials(accessKey, secretKey), region);
            DetectSentimentRequest detectSentiment = new DetectSentimentRequest();
            detectSentiment.Text = text;
            detectSentiment.LanguageCode = languageCode;
            DetectSentimentResponse response = comprehendClient.DetectSentiment(detectSentiment);
            // Sentiment is kept as the string Value of the SDK constant, and the four scores are
            // copied field by field into a new Sentimentscore.
            return new DetectSentiment()
            {
                Sentiment = response.Sentiment.Value,
                SentimentScore = new Sentimentscore()
                {
                    Mixed = response.SentimentScore.Mixed,
                    Negative = response.SentimentScore.Negative,
                    Neutral = response.SentimentScore.Neutral,
                    Positive = response.SentimentScore.Positive
                }
            };
        }
    }

    public class DetectDominantLanguage
    {
        /// <summary>
        /// Order matches the order in which the service listed the candidate languages.
        /// </summary>
        public Language[] Languages { get; set; }
    }

    public class Language
    {
        public string LanguageCode { get; set; }
        public float Score { get; set; }
    }

    public class DetectEntities
    {
        public Entity[] Entities { get; set; }
    }

    public class DetectKeyPhrases
    {
        public Keyphras[] KeyPhrases { get; set; }
    }

    public class DetectSentiment
    {
        public string Sentiment { get; set; }
        /// <summary>
        /// Holds the mixed, negative, neutral and positive scores copied from the same response as
        /// the Sentiment label.
        /// </summary>
        public Sentimentscore SentimentScore { get; set; }
    }
}
