/*
 * Checks the Comprehend wrapper's four text analyses against short sentences, each call given the
 * same key, secret and region strings. The tests pin the shape of each result rather than exact
 * scores: the top language with a score floor, entity offsets that cut the entity's text out of
 * the input, key phrases in input order, and sentiment labels whose class scores add up to one.
 */
using System.Linq;
using Mibezo.Drareria.Orchestration.Aws.Comprehend;
using Xunit;

namespace Enterprise.Tests
{
    public class ComprehendTests
    {
        readonly Comprehend comprehend = new Comprehend();

        [Fact]
        public void DominantLanguageIsTheOneWhoseWordsTheTextUses()
        {
            // Every content word here is Spanish, so the first listed language must be "es", with
            // a score above one half.
            var result = comprehend.DetectDominantLanguage("key", "secret", "us-east-1", "el perro y la casa de mi madre");

            Assert.Equal("es", result.Languages[0].LanguageCode);
            Assert.True(result.Languages[0].Score > 0.5f);
        }

        [Fact]
        public void EntitiesCarryTextOffsetsAndType()
        {
            const string text = "We met John Smith on 2024-05-01.";
            var result = comprehend.DetectEntities("key", "secret", "us-east-1", "en", text);

            var person = result.Entities.Single(e => e.Type == "PERSON");
            // EndOffset is exclusive: "We met " is seven characters, so John Smith spans 7 to 17
            // and the 10-character substring must equal the entity's own Text.
            Assert.Equal("John Smith", text.Substring(person.BeginOffset, person.EndOffset - person.BeginOffset));
            Assert.Equal("John Smith", person.Text);
            Assert.Contains(result.Entities, e => e.Type == "DATE" && e.Text == "2024-05-01");
        }

        [Fact]
        public void KeyPhrasesAreTheRunsBetweenStopWords()
        {
            var result = comprehend.DetectKeyPhrases("key", "secret", "us-east-1", "en", "The quick brown fox sat on the lazy dog.");

            // "The", "on" and "the" split the sentence into two phrases in input order; the first
            // starts after "The " at offset 4.
            Assert.Equal(new[] { "quick brown fox sat", "lazy dog" }, result.KeyPhrases.Select(k => k.Text));
            Assert.Equal(4, result.KeyPhrases[0].BeginOffset);
        }

        [Fact]
        public void SentimentFollowsTheWordsOfTheText()
        {
            var positive = comprehend.DeteSentiment("key", "secret", "us-east-1", "en", "I love this great product");
            var negative = comprehend.DeteSentiment("key", "secret", "us-east-1", "en", "a terrible and awful day");

            Assert.Equal("POSITIVE", positive.Sentiment);
            Assert.True(positive.SentimentScore.Positive > positive.SentimentScore.Negative);
            Assert.Equal("NEGATIVE", negative.Sentiment);
            // The four class scores must add to 1, to three decimal places.
            Assert.Equal(1f, negative.SentimentScore.Positive + negative.SentimentScore.Negative + negative.SentimentScore.Neutral + negative.SentimentScore.Mixed, 3);
        }
    }
}
