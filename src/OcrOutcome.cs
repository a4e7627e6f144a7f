namespace Copyless
{
    // One OCR result: the text read and the language tag of the pass that read it.
    internal class OcrOutcome
    {
        public string Text = "";
        public string Language = "";
    }
}
