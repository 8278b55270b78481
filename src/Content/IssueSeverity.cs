namespace WhisperOfTheWorld.Content
{
    public enum IssueSeverity
    {
        /// <summary>Reported; the content still loads.</summary>
        Warning,
        /// <summary>The file or quest is rejected.</summary>
        Error
    }
}
