/*
 * Plain result shapes for text analysis: entities and key phrases hold the matched text with its
 * begin and end offsets and a float score, and the sentiment scores hold one float for each of
 * four sentiment classes.
 */
namespace Mibezo.Drareria.Orchestration.Aws.Comprehend
{
    public class Entity
    {
        public int BeginOffset { get; set; }
        public int EndOffset { get; set; }
        public float Score { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
    }

    public class Keyphras
    {
        public int BeginOffset { get; set; }
        public int EndOffset { get; set; }
        public float Score { get; set; }
        public string Text { get; set; }
    }

    public class Sentimentscore
    {
        public float Mixed { get; set; }
        public float Negative { get; set; }
        public float Neutral { get; set; }
        public float Positive { get; set; }
    }
}
