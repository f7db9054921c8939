/*
 * Describes an error log of ErrorEntry items whose protocols can form a tree through Parent. Most
 * queries count, test, list or clear entries, either in total or filtered by severity, by owning
 * protocol, or both. Entries come in whole or are built from an exception and a severity. Two
 * events expose added entries and a Boolean-returning handler for fatal ones.
 */
using System;
using System.Collections.Generic;

namespace GardeNo.Worker.Error
{
    public interface IErrorProtocol
    {
        IErrorProtocol Parent { get; }
        Int32 Count { get; }
        Int32 ErrorCount { get; }
        Int32 WarningCount { get; }
        Int32 Threshold { get; }
        event Action<ErrorEntry> ErrorEntryAdded;
        event Func<ErrorEntry, Boolean> FatalErrorHandler;
        IEnumerable<ErrorEntry> ErrorEntries { get; }
        /// <summary>
        /// includeChilds defaults to true, so a caller that omits it asks about child protocols as
        /// well.
        /// </summary>
        Boolean IsOwned(ErrorEntry errorEntry, Boolean includeChilds = true);
        void Clear();
        void Clear(IErrorProtocol owner);
        /// <summary>
        /// Severity aliases such as STOPPER or Critical have the same value as Fatal, so passing
        /// any of them selects exactly the same entries.
        /// </summary>
        Boolean HasErrorsOf(params ErrorSeverity[] errorSeverities);
        Boolean HasErrorsOf(IErrorProtocol owner, params ErrorSeverity[] errorSeverities);
        Int32 CountOf(params ErrorSeverity[] errorSeverities);
        Int32 CountOf(IErrorProtocol owner);
        Int32 CountOf(IErrorProtocol owner, params ErrorSeverity[] errorSeverities);
        IEnumerable<ErrorEntry> GetErrorEntries(IErrorProtocol owner);

        ErrorEntry Add(ErrorEntry errorEntry);
        void Add(ErrorSeverity severity, Exception exception);
        void AddGeneral(ErrorSeverity severity, Exception exception);
        void AddWarning(Exception exception);
        void AddError(Exception exception);
        void AddFatal(Exception exception);
    }
}
