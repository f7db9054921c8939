/*
 * The work behind ShredderFeature.StartShred and StartRebuild (FileShredder.cs). Both run on the worker task
 * through ShreddedFileHelper (007) with the feature's progress monitor, so the window's progress timer and its
 * Cancel (DefaultProgressMonitor.RequestCancel, checked by the block loops and after each shred) apply. The
 * running state brackets the work; a failure is shown through ShowErrorAction unless it came from a cancel.
 */
using System;
using System.Windows;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.Logging;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

public sealed partial class ShredderFeature
{
    /// <summary>
    /// targetFilePath is the shredded record (see FilePath: GetShreddedFilePath); ShredFile takes the file
    /// name without the record's ending and writes the record and the shreds next to it.
    /// </summary>
    private void DoStartShredding(string filePath, string targetFilePath, Func<bool> isCancelRequested)
    {
        RunOperation(() => ShreddedFileHelper.ShredFile(filePath, ShreddedFile.GetOriginalFilePath(targetFilePath),
            progressMonitor: _progressMonitor, shredOperationCallback: (shred, duration) => ThrowIfCancelled(isCancelRequested)), isCancelRequested);
    }

    /// <summary>
    /// filePath is the shredded record, targetFilePath the file to write (see FilePath: GetOriginalFilePath).
    /// </summary>
    private void DoStartRebuild(string filePath, string targetFilePath, Func<bool> isCancelRequested)
    {
        RunOperation(() => (ShreddedFile)ShreddedFileHelper.RebuildFileTo(filePath, targetFilePath,
            progressMonitor: _progressMonitor, shredOperationCallback: (shred, duration) => ThrowIfCancelled(isCancelRequested)), isCancelRequested);
    }

    private static void ThrowIfCancelled(Func<bool> isCancelRequested)
    {
        if (isCancelRequested())
        {
            throw new UserCanceledException("Operation canceled by user.");
        }
    }

    private void RunOperation(Func<ShreddedFile> operation, Func<bool> isCancelRequested)
    {
        SetRunning(true);
        _progressUpdateTimer.Start();
        DateTime startTime = DateTime.Now;
        try
        {
            _shreddedFile = operation();
            opTimeSpan = DateTime.Now - startTime;
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "Shredder operation ended without result (cancelled: {0})", isCancelRequested());
            if (!isCancelRequested())
            {
                ShowError(ex);
            }
        }
        finally
        {
            _progressUpdateTimer.Stop();
            SetRunning(false);
        }
    }

    /// <summary>
    /// The window reacts to the running state (buttons, taskbar progress), so it changes on the dispatcher thread.
    /// </summary>
    private void SetRunning(bool running)
    {
        Application.Current.Dispatcher.InvokeIfNeeded(() =>
        {
            _runningState.SetValue(running);
            FirePropertyChanged(nameof(FinishedOperationMessage));
        });
    }
}
