namespace WhisperOfTheWorld.Content
{
    /// <summary>A single problem found while loading or validating a quest pack (per template, never all-or-nothing).</summary>
    public sealed class ContentIssue
    {
        public IssueSeverity Severity { get; }
        public string File { get; }
        /// <summary>
        /// Path locates the problem inside the file, and "$" marks the whole file.
        /// </summary>
        public string Path { get; }
        public string Message { get; }

        public ContentIssue(IssueSeverity severity, string file, string path, string message)
        {
            Severity = severity;
            File = file;
            Path = path;
            Message = message;
        }

        /// <summary>
        /// This is the line format printed by wow_packs.
        /// </summary>
        public override string ToString()
        {
            return $"[{Severity}] {File} @ {Path}: {Message}";
        }
    }
}
