namespace GardeNo.Worker.Error
{
    /// <summary>
    /// Ordered from least to most severe.
    /// </summary>
    public enum ErrorSeverity
    {
        Warning, // Ignorable warning
        Error,   // non fatal error
        Fatal,   // fatal error
        // Other spellings used by callers.
        WARNING = Warning, ERROR = Error, STOPPER = Fatal,
        Information = Warning, SkippedEntry = Warning, Normal = Error, Normalerror = Error, Critical = Fatal
    }
}
