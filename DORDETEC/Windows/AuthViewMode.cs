namespace DORDETEC.Windows
{
    /// <summary>
    /// Stored in profile.cfg with the user profile: keep the names and values.
    /// </summary>
    public enum AuthViewMode
    {
        SharedSecret,
        QuestionAndAnswer,
        ManualFingerprintVerification
    }
}
