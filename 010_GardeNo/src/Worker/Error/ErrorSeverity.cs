namespace GardeNo.Worker.Error
{
    /// <summary>
    /// Ordered from least to most severe.
    /// </summary>
    public enum ErrorSeverity
    {
        Warning, // Ignorable warning
        Error,   // non fatal error
        Fatal    // fatal error
    }
}
