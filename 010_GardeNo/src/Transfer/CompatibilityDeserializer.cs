using GardeNo.IO.FileAccess;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.Diagnostics;
using System.Xml;

namespace GardeNo.Transfer
{
    /// <summary>
    /// Provides an instance of an object that can handle compatibility by combining other objects.
    /// </summary>
    /// <typeparam name="T">Type of the object.</typeparam>
    public class CompatibilityDeserializer<T> where T : class
    {
        /// <summary>
        /// Delegate accessing to a file and deserializing its contents by calling it's parsing method.
        /// </summary>
        /// <param name="filename">Name of the file to deserialize.</param>
        /// <param name="fileAccess">File access.</param>
        public delegate T FileDeserializationMethodDelegate(string filename, IFileAccessBasicRead fileAccess);

        /// <summary>
        /// Delegate reading an object from a XmlReader and deserializing its contents by calling it's parsing method.
        /// </summary>
        /// <param name="reader">Xml stream to read from.</param>
        public delegate bool XmlDeserializationMethodDelegate(XmlReader reader, T instance);

        /// <summary>
        /// Factory variant: creates the instance itself instead of filling one passed in.
        /// </summary>
        public delegate T XmlDeserializationFactoryDelegate(XmlReader reader, object parameters = null);

        /// <summary>
        /// List of delegates to call for deserializing files.
        /// </summary>
        private FileDeserializationMethodDelegate[] fileDeserializationMethods;

        /// <summary>
        /// List of delegates to call for deserializing Xml objects.
        /// </summary>
        private XmlDeserializationMethodDelegate[] xmlDeserializationMethods;

        /// <summary>
        /// List of delegates to call for deserializing Xml objects.
        /// </summary>
        private XmlDeserializationFactoryDelegate[] xmlDeserializationFactories;

        /// <summary>
        /// Creates a new <see cref="CompatibilityDeserializer{T}"/>.
        /// </summary>
        public CompatibilityDeserializer()
        {
        }

        /// <summary>
        /// Adds a new method to parse a file.
        /// </summary>
        /// <param name="fileDeserializationMethod"><see cref="FileDeserializationMethodDelegate"/> instance.</param>
        public void AddFileDeserializationMethod(FileDeserializationMethodDelegate fileDeserializationMethod)
        {
            ArgumentChecker.CheckNotNull(fileDeserializationMethod, nameof(fileDeserializationMethod));

            // The arrays are replaced, not modified, so readers can take a snapshot under the lock
            // and iterate it without holding the lock.
            lock (this)
            {
                fileDeserializationMethods = fileDeserializationMethods.Add(fileDeserializationMethod);
            }
        }

        /// <summary>
        /// Adds a new method to parse an Xml stream.
        /// </summary>
        /// <param name="xmlDeserializationMethod"><see cref="XmlDeserializationMethodDelegate"/> instance.</param>
        public void AddXmlDeserializationMethod(XmlDeserializationMethodDelegate xmlDeserializationMethod)
        {
            ArgumentChecker.CheckNotNull(xmlDeserializationMethod, nameof(xmlDeserializationMethod));

            lock (this)
            {
                xmlDeserializationMethods = xmlDeserializationMethods.Add(xmlDeserializationMethod);
            }
        }

        public void AddXmlDeserializationFactoryMethod(XmlDeserializationFactoryDelegate xmlDeserializationFactory)
        {
            ArgumentChecker.CheckNotNull(xmlDeserializationFactory, nameof(xmlDeserializationFactory));

            lock (this)
            {
                xmlDeserializationFactories = xmlDeserializationFactories.Add(xmlDeserializationFactory);
            }
        }

        /// <summary>
        /// Tries each file method in the order added; an exception or null result moves on to the
        /// next method. Returns null if none succeeds or none is registered.
        /// </summary>
        public T Read(string filename, IFileAccessBasicRead fileAccess)
        {
            FileDeserializationMethodDelegate[] fileDeserializationMethods;
            lock (this)
            {
                fileDeserializationMethods = this.fileDeserializationMethods;
            }
            if (fileDeserializationMethods != null)
            {
                for (int i = 0; i < fileDeserializationMethods.Length; i++)
                {
                    try
                    {
                        T result = fileDeserializationMethods[i](filename, fileAccess);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    catch
                    {
                        // The failure is only written to debug output; the exception itself is
                        // discarded.
                        Debug.WriteLine($@"??? FAILED to get Users from ""{filename}"" using deserializer {i} ???");
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// Returns true as soon as one method reports success for the given instance.
        /// </summary>
        public bool ReadXml(XmlReader reader, T instance)
        {
            bool result = false;
            XmlDeserializationMethodDelegate[] xmlDeserializationMethods;
            lock (this)
            {
                xmlDeserializationMethods = this.xmlDeserializationMethods;
            }
            if (xmlDeserializationMethods != null)
            {
                // Each method has its own try, so an exception moves on to the next method like in
                // Read; a failing method may have advanced the reader already.
                foreach (XmlDeserializationMethodDelegate xmlDeserializationMethod in xmlDeserializationMethods)
                {
                    try
                    {
                        if (xmlDeserializationMethod(reader, instance))
                        {
                            result = true;
                            break;
                        }
                    }
                    catch
                    {
                        Debug.WriteLine($@"??? FAILED to get Users from ""{reader}"" ???");
                    }
                }
            }
            return result;
        }

        public T ReadXmlObject(XmlReader reader, object parameters)
        {
            Exception exception = null;
            XmlDeserializationFactoryDelegate[] xmlDeserializationFactories;
            lock (this)
            {
                xmlDeserializationFactories = this.xmlDeserializationFactories;
            }
            if (xmlDeserializationFactories != null)
            {
                foreach (XmlDeserializationFactoryDelegate xmlDeserializationFactory in xmlDeserializationFactories)
                {
                    try
                    {
                        // The first factory that does not throw wins, even if it returns null.
                        return xmlDeserializationFactory(reader, parameters);
                    }
                    catch (Exception ex)
                    {
                        // Only the last failure is kept and becomes the inner exception of the
                        // error thrown below.
                        exception = ex;
                        Debug.WriteLine(@"??? ReadXmlObject exception: " + ex);
                    }
                }
            }
            string message = string.Format(@"Unable to read ""{0}"" object from ""{1}"".", typeof(T).FullName, reader);
            Debug.WriteLine($@"??? {message} ???");
            if (exception != null)
            {
                throw new Exception(message, exception);
            }
            // Reached with no inner exception when no factory is registered.
            throw new Exception(message);
        }
    }
}
