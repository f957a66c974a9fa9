// Stand-in for the request and response models of AWSSDK.Comprehend (not served here): the
// members that the Comprehend wrapper reads and writes.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.Comprehend
{
    /// <summary>
    /// Only four of the service's entity types are defined, while the SDK class also has others
    /// such as LOCATION, ORGANIZATION and EVENT, so code naming one of those does not compile
    /// against this stub.
    /// </summary>
    public class EntityType : ConstantClass
    {
        public static readonly EntityType DATE = new EntityType("DATE");
        public static readonly EntityType OTHER = new EntityType("OTHER");
        public static readonly EntityType PERSON = new EntityType("PERSON");
        public static readonly EntityType QUANTITY = new EntityType("QUANTITY");

        public EntityType(string value) : base(value) { }
    }

    public class SentimentType : ConstantClass
    {
        public static readonly SentimentType MIXED = new SentimentType("MIXED");
        public static readonly SentimentType NEGATIVE = new SentimentType("NEGATIVE");
        public static readonly SentimentType NEUTRAL = new SentimentType("NEUTRAL");
        public static readonly SentimentType POSITIVE = new SentimentType("POSITIVE");

        public SentimentType(string value) : base(value) { }
    }
}

namespace Amazon.Comprehend.Model
{
    public class DetectDominantLanguageRequest { public string Text { get; set; } }

    public class DetectDominantLanguageResponse : AmazonWebServiceResponse
    {
        public List<DominantLanguage> Languages { get; set; } = new List<DominantLanguage>();
    }

    public class DominantLanguage
    {
        public string LanguageCode { get; set; }
        public float Score { get; set; }
    }

    public class DetectEntitiesRequest
    {
        public string Text { get; set; }
        public string LanguageCode { get; set; }
    }

    public class DetectEntitiesResponse : AmazonWebServiceResponse
    {
        public List<Entity> Entities { get; set; } = new List<Entity>();
    }

    public class Entity
    {
        public int BeginOffset { get; set; }
        public int EndOffset { get; set; }
        public float Score { get; set; }
        public string Text { get; set; }
        public EntityType Type { get; set; }
    }

    public class DetectKeyPhrasesRequest
    {
        public string Text { get; set; }
        public string LanguageCode { get; set; }
    }

    public class DetectKeyPhrasesResponse : AmazonWebServiceResponse
    {
        public List<KeyPhrase> KeyPhrases { get; set; } = new List<KeyPhrase>();
    }

    public class KeyPhrase
    {
        public int BeginOffset { get; set; }
        public int EndOffset { get; set; }
        public float Score { get; set; }
        public string Text { get; set; }
    }

    public class DetectSentimentRequest
    {
        public string Text { get; set; }
        public string LanguageCode { get; set; }
    }

    public class DetectSentimentResponse : AmazonWebServiceResponse
    {
        public SentimentType Sentiment { get; set; }
        public SentimentScore SentimentScore { get; set; }
    }

    public class SentimentScore
    {
        public float Mixed { get; set; }
        public float Negative { get; set; }
        public float Neutral { get; set; }
        public float Positive { get; set; }
    }
}
