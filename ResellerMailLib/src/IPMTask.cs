/*
 * Holds a task item's values in mutable properties that each read and write their own field, with
 * no validation or conversion.
 */
namespace ResellerMailLib
{
    public class IPMTask
    {
        /// <summary>
        /// Null until set; the getter returns this same array, so edits to its elements show
        /// through.
        /// </summary>
        private string[] attachments;
        private string subject;
        private string body;
        /// <summary>
        /// Dates stay raw strings; nothing parses them.
        /// </summary>
        private string dueDate;
        private string startDate;
        /// <summary>
        /// Separate from the plain and HTML bodies; none updates another.
        /// </summary>
        private string rtfBody;
        private string htmlBody;
        private string owner;
        /// <summary>
        /// Defaults to zero; any int is accepted, even above 100.
        /// </summary>
        private int percentComplete;
        private int actualEffort;
        private int estimatedEffort;
        public string[] Attachments { get => attachments; set => attachments = value; }
        public string DueDate { get => dueDate; set => dueDate = value; }
        public string StartDate { get => startDate; set => startDate = value; }
        public string Body { get => body; set => body = value; }
        public string HTMLBody { get => htmlBody; set => htmlBody = value; }
        public string RTFBody { get => rtfBody; set => rtfBody = value; }
        public string Subject { get => subject; set => subject = value; }
        public int PercentComplete { get => percentComplete; set => percentComplete = value; }
        public int EstimatedEffort { get => estimatedEffort; set => estimatedEffort = value; }
        public int ActualEffort { get => actualEffort; set => actualEffort = value; }
        public string Owner { get => owner; set => owner = value; }
    }
}
