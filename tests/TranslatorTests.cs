/*
 * Checks the AWS Translate wrapper: an English-to-Spanish call returns the expected sentence, and
 * English-to-French is expected to raise the SDK's UnsupportedLanguagePairException.
 */
using Amazon.Translate.Model;
using Mibezo.Drareria.Orchestration.Aws.Translator;
using Xunit;

namespace Enterprise.Tests
{
    public class TranslatorTests
    {
        [Fact]
        public void TranslateTextGivesTheTargetLanguage()
        {
            Assert.Equal("La casa es roja", new AwsTranslator().TranslateText("key", "secret", "us-east-1", "en", "es", "the house is red"));
        }

        [Fact]
        public void UnsupportedPairIsRefused()
        {
            Assert.Throws<UnsupportedLanguagePairException>(() => new AwsTranslator().TranslateText("key", "secret", "us-east-1", "en", "fr", "the house"));
        }
    }
}
