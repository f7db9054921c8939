/*
 * Serializable coded exception for scheduling failures that carries the affected file name and an
 * optional parameter along with one of three string error codes. The integer constructor maps a
 * few specific HRESULT values to the logon codes and every other value to the general-failure
 * code, putting the value in hex into the message. The string-code constructors take the code as
 * given. File name and parameter are written in GetObjectData and read back by the serialization
 * constructor under the same keys, so the two must stay in step.
 */
#region

using System;
using System.Runtime.Serialization;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.Service {
  [Serializable]
  public class SchedulingException : AbstractCodedException {
    public const string ERROR_CODE_GENERAL_FAILURE = @"GeneralFailure";
    public const string ERROR_CODE_LOGON_FAILURE = @"LogonFailure";
    public const string ERROR_CODE_LOGON_WITH_EMPTY_PASSWORD = @"LogonWithEmptyPassword";
    private readonly string _fileName;
    private readonly object _parameter;

    public SchedulingException(int comErrorCode, string fileName, object parameter, Exception innerException)
      : base(DetermineSchedulingError(comErrorCode), string.Format(@"Scheduling error HRESULT 0x{0:X}: {1}", comErrorCode, fileName), innerException) {
      _fileName = fileName;
      _parameter = parameter;
    }

    public SchedulingException(string errorCode, string fileName, object parameter = null)
      : base(errorCode, string.Format(@"Scheduling error HRESULT {0:X}: {1}", errorCode, fileName)) {
      _fileName = fileName;
      _parameter = parameter;
    }

    public SchedulingException(string errorCode, string fileName, object parameter, Exception innerException)
      : base(errorCode, string.Format(@"Scheduling error HRESULT {0:X}: {1}", errorCode, fileName), innerException) {
      _fileName = fileName;
      _parameter = parameter;
    }

    protected SchedulingException(SerializationInfo info, StreamingContext context) : base(info, context) {
      _fileName = info.GetString(@"_fileName");
      // The parameter is stored as object, so whatever is passed must itself be serializable for
      // the exception to survive serialization.
      _parameter = info.GetValue(@"_parameter", typeof (object));
    }

    private static string DetermineSchedulingError(int hresult) {
      // The cast to uint lets the cases be written as unsigned hex literals while the argument
      // arrives as a signed int. Any unlisted value, including 0, falls to the general-failure
      // code.
      switch ((uint)hresult) {
        case 0x8007052E:
        case 0x80070534:
          return ERROR_CODE_LOGON_FAILURE;
        case 0x8007052F:
          return ERROR_CODE_LOGON_WITH_EMPTY_PASSWORD;
        default:
          return ERROR_CODE_GENERAL_FAILURE;
      }
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
      base.GetObjectData(info, context);
      info.AddValue(@"_fileName", FileName);
      info.AddValue(@"_parameter", Parameter);
    }

    public string FileName {
      get { return _fileName; }
    }

    public object Parameter {
      get { return _parameter; }
    }

    /// <summary>
    /// Null when no inner exception was supplied.
    /// </summary>
    public string InnerMessage {
      get {
        if (InnerException != null) {
          return InnerException.Message;
        }
        return null;
      }
    }
  }
}
