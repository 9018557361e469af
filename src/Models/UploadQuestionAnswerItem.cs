namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>One checklist answer of a pre-trip inspection captured from an uploaded document.</summary>
    public class UploadQuestionAnswerItem
    {
        public int QuestionId { get; set; }
        public string? Category { get; set; }
        public string? QuestionText { get; set; }
        public string? Answer { get; set; }
        public bool IsProblem { get; set; }
        public string? DriverComment { get; set; }
    }
}
