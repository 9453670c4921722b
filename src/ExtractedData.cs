/*
 * Holds one extracted text object: its frame, display start, layer and text.
 */
namespace exo2csv
{
    public class ExtractedData
    {
        public int StartFrame { get; set; }
        public string Start { get; set; }
        public int Layer { get; set; }
        public string String { get; set; }
    }
}
