// Stand-in for the AWS Comprehend client (AWSSDK.Comprehend is not served here). No network:
// each answer is computed on this machine from the text given, with small word lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Amazon.Comprehend.Model;
using Amazon.Runtime;

namespace Amazon.Comprehend
{
    public class AmazonComprehendClient : IDisposable
    {
        static readonly Dictionary<string, string[]> StopWords = new Dictionary<string, string[]>
        {
            ["en"] = new[] { "the", "a", "an", "and", "or", "of", "to", "in", "is", "are", "was", "it", "this", "that", "for", "on", "with", "i", "you", "he", "she", "we", "they", "be", "at", "by", "from", "my", "not", "but", "have", "has", "do" },
            ["es"] = new[] { "el", "la", "los", "las", "un", "una", "y", "o", "de", "del", "en", "es", "que", "por", "con", "para", "no", "se", "su", "al", "lo", "como", "yo", "mi" },
            ["fr"] = new[] { "le", "la", "les", "un", "une", "et", "ou", "de", "des", "du", "en", "est", "que", "pour", "avec", "ne", "pas", "je", "il", "elle", "nous", "vous", "ce", "dans" },
            ["de"] = new[] { "der", "die", "das", "ein", "eine", "und", "oder", "zu", "in", "ist", "mit", "von", "nicht", "ich", "du", "er", "sie", "wir", "es", "den", "dem", "auf", "für" },
        };
        static readonly string[] Positive = { "good", "great", "love", "like", "excellent", "happy", "wonderful", "best", "nice", "amazing", "fantastic", "perfect", "awesome", "glad", "enjoy", "bueno", "excelente", "feliz" };
        static readonly string[] Negative = { "bad", "terrible", "hate", "awful", "poor", "worst", "sad", "angry", "horrible", "broken", "disappointed", "dislike", "wrong", "malo", "triste" };
        static readonly string[] Months = { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };

        /// <summary>
        /// The credentials and region are ignored here, while the SDK client uses them to sign and
        /// address its requests; this one sends no request at all.
        /// </summary>
        public AmazonComprehendClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        // Disposable as the service client is; the stand-in holds no connection to release.
        public void Dispose()
        {
        }

        static IEnumerable<Match> Words(string text) => Regex.Matches(text ?? "", @"[\p{L}\p{N}][\p{L}\p{N}'\-]*").Cast<Match>();

        static string[] StopWordsOf(string languageCode) =>
            StopWords.TryGetValue(languageCode ?? "en", out var words) ? words : StopWords["en"];

        public DetectDominantLanguageResponse DetectDominantLanguage(DetectDominantLanguageRequest request)
        {
            var words = Words(request.Text).Select(m => m.Value.ToLowerInvariant()).ToList();
            var response = new DetectDominantLanguageResponse();
            if (words.Count == 0) return response;
            // Only English, Spanish, French and German can be reported, each scored by the share
            // of words in its stop-word list, whereas the service recognises many more languages.
            response.Languages = StopWords
                .Select(l => new DominantLanguage { LanguageCode = l.Key, Score = words.Count(w => l.Value.Contains(w)) / (float)words.Count })
                .Where(l => l.Score > 0)
                .OrderByDescending(l => l.Score)
                .ToList();
            return response;
        }

        public DetectEntitiesResponse DetectEntities(DetectEntitiesRequest request)
        {
            var text = request.Text ?? "";
            // An unknown or missing language code falls back to the English list here, where the
            // service rejects a language it does not support.
            var stop = StopWordsOf(request.LanguageCode);
            var response = new DetectEntitiesResponse();
            var pattern = @"\b\d{4}-\d{2}-\d{2}\b|\b\d{1,2}/\d{1,2}/\d{2,4}\b|\b\p{Lu}[\p{L}'\-]*(?:\s+\p{Lu}[\p{L}'\-]*)*|\b\d+(?:[.,]\d+)?\b";
            foreach (Match m in Regex.Matches(text, pattern))
            {
                var value = m.Value;
                var start = m.Index;
                var first = value.Split(' ')[0];
                // A capitalised stop word only starts a sentence: it is not part of a name.
                if (char.IsLetter(value[0]) && stop.Contains(first.ToLowerInvariant()))
                {
                    if (first.Length == value.Length) continue;
                    value = value.Substring(first.Length).TrimStart();
                    start = m.Index + m.Value.Length - value.Length;
                }
                // Only DATE, QUANTITY, PERSON and OTHER are produced, while the service also
                // returns types such as LOCATION and ORGANIZATION.
                EntityType type;
                if (char.IsDigit(value[0]))
                    type = value.Contains('-') || value.Contains('/') ? EntityType.DATE : EntityType.QUANTITY;
                else if (Months.Contains(value.ToLowerInvariant()))
                    type = EntityType.DATE;
                else
                    type = value.Contains(' ') ? EntityType.PERSON : EntityType.OTHER;
                var score = char.IsDigit(value[0]) ? 0.99f : Math.Min(0.99f, 0.6f + 0.1f * value.Split(' ').Length);
                response.Entities.Add(new Entity { BeginOffset = start, EndOffset = start + value.Length, Score = score, Text = value, Type = type });
            }
            return response;
        }

        public DetectKeyPhrasesResponse DetectKeyPhrases(DetectKeyPhrasesRequest request)
        {
            var text = request.Text ?? "";
            var stop = StopWordsOf(request.LanguageCode);
            var response = new DetectKeyPhrasesResponse();
            // A phrase is a run of words with no stop word and no punctuation between them.
            foreach (Match run in Regex.Matches(text, @"[^.,;:!?()\[\]""]+"))
            {
                int begin = -1, end = -1, count = 0;
                foreach (var word in Words(run.Value).Concat(new Match[] { null }))
                {
                    if (word != null && !stop.Contains(word.Value.ToLowerInvariant()))
                    {
                        if (begin < 0) begin = run.Index + word.Index;
                        end = run.Index + word.Index + word.Length;
                        count++;
                        continue;
                    }
                    if (begin >= 0)
                        response.KeyPhrases.Add(new KeyPhrase { BeginOffset = begin, EndOffset = end, Text = text.Substring(begin, end - begin), Score = Math.Min(0.99f, 0.7f + 0.1f * count) });
                    begin = -1;
                    count = 0;
                }
            }
            return response;
        }

        public DetectSentimentResponse DetectSentiment(DetectSentimentRequest request)
        {
            // The request's language code is ignored here, and text containing no listed words,
            // even empty text, comes out NEUTRAL with a Neutral score of 1.
            var words = Words(request.Text).Select(m => m.Value.ToLowerInvariant()).ToList();
            float pos = words.Count(Positive.Contains), neg = words.Count(Negative.Contains);
            float neutral = Math.Max(1, words.Count - pos - neg) / 4f;
            float mixed = Math.Min(pos, neg);
            float total = pos + neg + neutral + mixed;
            var score = new SentimentScore { Positive = pos / total, Negative = neg / total, Neutral = neutral / total, Mixed = mixed / total };
            var best = new[] { (score.Positive, SentimentType.POSITIVE), (score.Negative, SentimentType.NEGATIVE), (score.Neutral, SentimentType.NEUTRAL), (score.Mixed, SentimentType.MIXED) }
                .OrderByDescending(s => s.Item1).First().Item2;
            return new DetectSentimentResponse { Sentiment = best, SentimentScore = score };
        }
    }
}
