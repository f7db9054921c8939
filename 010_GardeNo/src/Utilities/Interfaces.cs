/*
 * Gathers small single-purpose interfaces: argument and key-value lookup, closing, coded
 * exceptions, initialization, naming, proxy invocation and indexed tags, plus a delegate that
 * turns an input into a result.
 */
using System.Reflection;

namespace GardeNo.Utilities {
    public interface IArgumentAccessible {
        object GetArgumentValue(string argumentName, bool ignoreCase);
    }

    public interface ICloseable {
        void Close();
    }

    public interface ICodedException {
        string Id { get; }
        string ErrorCode { get; }
    }

    public interface IInitializable {
        void Init();
    }

    public interface IKeyValueAccessor {
        bool ContainsKey(string key);
        object GetValue(string key);
    }

    public interface INamed {
        string Name { get; }
    }

    public interface IProxyInvocationHandler {
        /// <summary>
        /// Receives the proxy, the MethodInfo being called and its arguments, and returns the
        /// call's result.
        /// </summary>
        object Invoke(object proxy, MethodInfo method, object[] parameters);
    }

    public interface ITaggable {
        T GetTag<T>(int index = 0);
        void SetTag<T>(T value, int index = 0);
    }

    public delegate R ProcessDelegate<R, I>(I input);
}
