// Stands in for QuestPDF: the exception thrown when the composed content cannot be laid onto a page
// (the PDFsharp page writer in Fluent/Document.cs raises it).
namespace QuestPDF.Drawing.Exceptions
{
    public class DocumentLayoutException : Exception
    {
        public DocumentLayoutException(string message) : base(message) { }
    }
}
