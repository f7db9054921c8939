namespace GardeNo.Utilities.I18N;

/// <summary>
/// Message keys of the service sessions; no texts were shipped for them, so each text is its key.
/// </summary>
public static class Catalogue {
    public const string ENGINE__SESSION__SNAPSHOT__STREAM = nameof(ENGINE__SESSION__SNAPSHOT__STREAM);
    public const string ENGINE__SERVICE__DEFINITION__SESSION__NO_WORKER_INSTANCE = nameof(ENGINE__SERVICE__DEFINITION__SESSION__NO_WORKER_INSTANCE);
    public const string ENGINE__SERVICE__SESSION__ILLEGAL_STATE_TO_RUN = nameof(ENGINE__SERVICE__SESSION__ILLEGAL_STATE_TO_RUN);
    public const string ENGINE__SERVICE__OBJECT_STRING__NO_WORKER_TYPE = nameof(ENGINE__SERVICE__OBJECT_STRING__NO_WORKER_TYPE);
}
