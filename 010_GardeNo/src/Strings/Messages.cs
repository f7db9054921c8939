namespace GardeNo.Strings.Message
{
	/// <summary>Argument names checked by the service clients, and the session refresh timer's name.</summary>
	internal static class Messages
	{
		internal const string KEY_NULL = "key";
		internal const string TARGET_NULL = "target";
		internal const string TARGET_TYPE_NULL = "targetType";
		internal const string METHOD_NAME_NULL = "methodName";
		internal const string OBJECT_ID_NULL = "objectId";
		internal const string SHARED_OBJECT_NULL = "sharedObject";
		internal const string SHARED_DATA_CLIENT_NULL = "sharedDataClient";
		internal const string SERVICE_NULL = "serviceHolder";
		internal const string REFRESH_SERVICE = "RefreshService";
	}
}
