namespace GardeNo.Update
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;

    using GardeNo.Progress;
    using GardeNo.Utilities;

    /// <summary>
    /// A bundle of files describing a specific version, and optionally category of that version (OS platform, language, etc.)
    /// </summary>
    public class VersionBundle
    {
        private readonly Version _buildVersion;

        private readonly CultureInfo _cultureInfo;

        private readonly IList<string> _files = new List<string>();

        private readonly string _platform;

        private string _startObject;

        /// <summary>.
        /// Initializes a new instance of the VersionBundle type.
        /// </summary>
        /// <param name="version">The version of the version bundle</param>
        /// <param name="platform">The platform the version bundle is made for</param>
        /// <param name="language">The language the version bundle is for</param>
        public VersionBundle(Version version, string platform, string language)
        {
            ArgumentChecker.CheckNotNull(version, nameof(version));

            _buildVersion = version;
            _platform = platform;
            if (string.IsNullOrEmpty(language))
            {
                _cultureInfo = CultureInfo.InvariantCulture;
            }
            else
            {
                try
                {
                    _cultureInfo = CultureInfo.GetCultureInfo(language);
                }
                catch
                {
                    _cultureInfo = CultureInfo.InvariantCulture;
                }
            }
        }

        /// <summary>.
        /// Gets the version of the version bundle.
        /// </summary>
        public Version Version => _buildVersion;

        /// <summary>.
        /// Gets the platform of the version bundle.
        /// </summary>
        public string Platform => _platform;

        /// <summary>.
        /// Gets the language of the version bundle.
        /// </summary>
        public CultureInfo Language => _cultureInfo;

        /// <summary>
        /// Gets or sets the object to start after download.
        /// </summary>
        public string StartObject
        {
            get { return _startObject; }
            set{ _startObject = value; }
        }

        /// <summary>
        /// Gets the download path if the bundle has been downloaded.
        /// </summary>
        public string LocalDownloadPath { get; private set; }

        /// <summary>
        /// Gets the absolute path of the local start object.
        /// </summary>
        public string LocalDownloadedStartObject
        {
            get
            {
                if (LocalDownloadPath == null || _startObject == null)
                {
                    return null;
                }

                return Path.Combine(LocalDownloadPath, _startObject.Replace('/', Path.DirectorySeparatorChar));
            }
        }

        /// <summary>
        /// Gets a file of the version bundle.
        /// </summary>
        /// <param name="index">The index of the file to retrieve</param>
        /// <returns>The file at the specified index</returns>
        public string this[int index] => _files[index];

        /// <summary>.
        /// Tests if version bundle matches a certain version and platform.
        /// </summary>
        /// <param name="version">The version to test</param>
        /// <param name="platform">The platform to test</param>
        /// <returns>True if version bundle matches the specified version and platform, false otherwise</returns>
        public bool Fits(Version version, string platform)
        {
            ArgumentChecker.CheckNotNull(version, nameof(version));

            return _buildVersion.Equals(version) && FitsPlatform(platform);
        }

        /// <summary>.
        /// Tests if version bundle fits the specified platform.
        /// </summary>
        /// <param name="platformString">The platform to test</param>
        /// <returns>True if version bundle matches the specified platform, false otherwise</returns>
        public bool FitsPlatform(string platformString)
        {
            if (string.IsNullOrEmpty(_platform))
            {
                // No boundaries to check against
                return true;
            }

            if (string.IsNullOrEmpty(platformString))
            {
                // Can not check whether the version fits, so assume it does not
                return false;
            }

            return _platform.Equals(platformString, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>.
        /// Adds a new file to the version bundle.
        /// </summary>
        /// <param name="filename">The filename to add</param>
        public void AddFile(string filename)
        {
            ArgumentChecker.CheckNotNull(filename, nameof(filename));

            _files.Add(filename);
        }

        /// <summary>.
        /// Begin downloading the version bundle from the specified URI.
        /// </summary>
        /// <param name="applicationUri">The application URI to begin downloading from</param>
        /// <param name="progressMonitor">A monitor used to monitor the download progress</param>
        /// <returns>True if the version bundle was successfully downloaded; otherwise, false</returns>
        public bool Download(string applicationUri, IProgressMonitor progressMonitor = null)
        {
            return Download(
                applicationUri,
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()),
                progressMonitor);
        }

        /// <summary>.
        /// Begin downloading the version bundle from the specified URI.
        /// </summary>
        /// <param name="applicationUri">The application URI to begin downloading from</param>
        /// <param name="downloadDir">The directory to save the version bundle files in</param>
        /// <param name="progressMonitor">A monitor used to monitor the download progress</param>
        /// <returns>True if the version bundle was successfully downloaded; otherwise, false</returns>
        public bool Download(string applicationUri, string downloadDir, IProgressMonitor progressMonitor = null)
        {
            ArgumentChecker.CheckNotNull(applicationUri, nameof(applicationUri));
            ArgumentChecker.CheckNotNull(downloadDir, nameof(downloadDir));

            if (!applicationUri.EndsWith("/"))
            {
                applicationUri += "/";
            }

            if (!downloadDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                downloadDir += Path.DirectorySeparatorChar;
            }

            if (progressMonitor == null)
            {
                progressMonitor = new DefaultProgressMonitor();
            }

            var task = progressMonitor.StartTask(Langstrings.P_DOWNLOADING_VERSION_BUNDLE, _files.Count);
            task[Langstrings.PK_FROM] = applicationUri;
            task[Langstrings.PK_TO] = downloadDir;
            var dirExisted = Directory.Exists(downloadDir);
            var writtenFiles = new List<string>();
            task.SubtaskWork = 1;
            try
            {
                var fullDownloadDir = Path.GetFullPath(downloadDir);
                foreach (var partUri in _files)
                {
                    var fromURI = applicationUri + partUri;
                    var toURI = downloadDir + partUri.Replace('/', Path.DirectorySeparatorChar);
                    ArgumentChecker.CheckTrue(
                        Path.GetFullPath(toURI).StartsWith(fullDownloadDir, StringComparison.OrdinalIgnoreCase),
                        $"File '{partUri}' is not located within the download directory");

                    if (task.CancelRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    task.SubtaskWork = 1;

                    var subTask = task.StartTask(Langstrings.P_DOWNLOADING_PART, -1);
                    subTask[Langstrings.PK_URL] = fromURI;
                    subTask[Langstrings.PK_FILEPATH] = toURI;

                    try
                    {
                        if (!Directory.Exists(PathUtilities.GetParentPath(toURI, false)))
                        {
                            Directory.CreateDirectory(PathUtilities.GetParentPath(toURI, false));
                        }

                        var fs = new FileStream(toURI, FileMode.Create);
                        writtenFiles.Add(toURI);
                        WebResponse response = null;
                        try
                        {
                            response = WebRequest.Create(fromURI).GetResponse();
                            subTask.TotalWork = response.ContentLength;
                            TransferData(response.GetResponseStream(), fs, subTask);
                        }
                        finally
                        {
                            response?.Close();

                            fs.Flush();
                            fs.Close();
                        }

                        subTask.Finish();
                    }
                    catch (Exception e)
                    {
                        subTask.Cancel();
                        throw e;
                    }
                }

                LocalDownloadPath = Path.GetFullPath(downloadDir);
                task.Finish();
                return true;
            }
            catch (Exception)
            {
                if (!dirExisted && Directory.Exists(downloadDir))
                {
                    Directory.Delete(downloadDir, true);
                }
                else
                {
                    foreach (var file in writtenFiles)
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                }

                task.Cancel();
                return false;
            }
        }

        private static void TransferData(Stream source, Stream dest, IProgressMonitorTask progressMonitorTask)
        {
            var buf = new byte[4096];
            int wasRead;
            do
            {
                wasRead = source.Read(buf, 0, buf.Length);
                progressMonitorTask.Worked(wasRead);
                dest.Write(buf, 0, wasRead);
            }
            while (wasRead > 0);
        }
    }
}
