/*
 * Builds the UI's list of backup definitions by merging three sources, keyed by file name: the
 * definitions recorded in settings as last run, scheduled backups whose next execution is still
 * ahead, and backup sessions that are currently executing. RefreshBackupList collects these into
 * BackupEntry records. It then updates or creates one BackupDefinitionModel per entry in parallel,
 * and finally drops models whose file name no longer appears. The observable collection is read
 * and changed only on the dispatcher thread captured at construction. Each helper re-invokes
 * itself there when called from another thread, and changes to the list end with a call to the
 * supplied refresh action.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GardeNo.HardlinkBackup.Engine.Service;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.HardlinkBackup.UI.Properties;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

public sealed class BackupListRefresher
{
    /// <summary>
    /// Captured from the current WPF application when the object is built, so the object must be
    /// constructed while an application is running; a null dispatcher makes construction fail.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    private readonly ObservableCollection<BackupDefinitionModel> definitionModels;
    /// <summary>
    /// Invoked after every UpdateModel call and after any removal, so bound views can redraw.
    /// </summary>
    private readonly Action refreshAction;

    public BackupListRefresher(ObservableCollection<BackupDefinitionModel> definitionModels, Action refreshAction)
    {
        ArgumentChecker.CheckNotNull(definitionModels, nameof(definitionModels));
        ArgumentChecker.CheckNotNull(refreshAction, nameof(refreshAction));

        this.definitionModels = definitionModels;
        this.refreshAction = refreshAction;
        this.dispatcher = System.Windows.Application.Current.Dispatcher;
        ArgumentChecker.CheckNotNull(this.dispatcher, "Dispatcher");
    }

    /// <summary>
    /// Each source is read in its own try block, so a failing settings read or service call is
    /// logged and the other sources still contribute. Only the entries collected before the failure
    /// are used.
    /// </summary>
    public void RefreshBackupList()
    {
        System.Collections.Generic.Dictionary<string, BackupEntry> tempDict = new System.Collections.Generic.Dictionary<string, BackupEntry>();

        try
        {
            if (Settings.Default.LastBackupDefinitions != null)
            {
                // Locks the settings collection while enumerating it. A duplicate file name there
                // makes Add throw, which ends this loop and is logged; the names already added
                // stay in the dictionary.
                lock (Settings.Default.LastBackupDefinitions)
                {
                    foreach (string fileName in Settings.Default.LastBackupDefinitions)
                    {
                        BackupEntry entry = new BackupEntry();
                        entry.SetFileName(fileName);
                        tempDict.Add(fileName, entry);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "Error occurred while refreshing last executed backup list");
        }

        try
        {
            ScheduledBackupTO[] schedules = ClientServiceAccessor.SchedulingService.GetAllScheduledBackups();

            foreach (ScheduledBackupTO schedule in schedules)
            {
                // Keeps only schedules whose next execution is now or later. For example, at 10:00
                // a schedule due at 09:30 is skipped, so it adds nothing and overwrites nothing.
                if (DateTime.Now.CompareTo(schedule.NextExecutionTime) <= 0)
                {
                    if (tempDict.ContainsKey(schedule.FileName))
                    {
                        tempDict[schedule.FileName].SetScheduledBackup(schedule);
                    }
                    else
                    {
                        BackupEntry entry = new BackupEntry();
                        entry.SetFileName(schedule.FileName);
                        entry.SetScheduledBackup(schedule);
                        tempDict.Add(schedule.FileName, entry);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "Error occurred while refreshing scheduled backup list");
        }

        try
        {
            SessionInfoTO[] sessions = ClientServiceAccessor.SessionManagementService.GetAllSessionInfos(
                TypeName.Create<IBackupSession>());

            foreach (SessionInfoTO session in sessions)
            {
                // Only sessions in the Executing state are merged. The session name is used as the
                // file name key, so it joins with a settings or schedule entry of the same name.
                if (session.SessionState == SessionState.Executing)
                {
                    if (tempDict.ContainsKey(session.Name))
                    {
                        tempDict[session.Name].SetSessionInfo(session);
                    }
                    else
                    {
                        BackupEntry entry = new BackupEntry();
                        entry.SetFileName(session.Name);
                        entry.SetSessionInfo(session);
                        tempDict.Add(session.Name, entry);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "Error occurred while refreshing scheduled backup list");
        }

        // Runs on the dispatcher before any model is updated in this pass.
        this.ResetUpdateStatesOfModels();

        // Each entry is processed on a worker thread. A missing schedule becomes
        // DateTime.MinValue, which UpdateBackupDefinition treats as no pending execution.
        Parallel.ForEach(
            tempDict.Values,
            new Action<BackupEntry>((entry) =>
                {
                    this.UpdateBackupDefinition(
                        entry.GetFileName(),
                        (entry.GetScheduledBackup() == null) ? DateTime.MinValue : entry.GetScheduledBackup().NextExecutionTime,
                        entry.GetSessionInfo());
                }));

        // Runs after Parallel.ForEach returns, so every current entry has already been looked up
        // or created; models with names outside tempDict are then removed.
        this.RemoveOldModels(tempDict);
    }

    /// <summary>
    /// Creates or updates a <see cref="BackupDefinitionModel"/> in the list of the next intended executions.
    /// </summary>
    /// <param name="fileName">
    /// The definition's file name which executions shall be tracked. May not be <c>null</c>.
    /// </param>
    /// <param name="nextExecutionTime">
    /// The time of the next intended execution.
    /// </param>
    /// <param name="sessionInfo">
    /// The information of the executing session or <c>null</c> if the tracked execution is not running.
    /// </param>
    public void UpdateBackupDefinition(string fileName, DateTime nextExecutionTime, SessionInfoTO sessionInfo)
    {
        ArgumentChecker.CheckNotNull(fileName, nameof(fileName));

        // A time already in the past is normalized to DateTime.MinValue. For example, with now at
        // 10:00 and 09:30 passed in, the model gets MinValue and, if new, is constructed with
        // true.
        if (DateTime.Now.CompareTo(nextExecutionTime) > 0)
        {
            nextExecutionTime = DateTime.MinValue;
        }

        // FindModel marshals to the dispatcher when needed, so this method can run on the parallel
        // worker threads.
        BackupDefinitionModel model = FindModel(fileName);

        bool isNewModel = model == null;
        if (isNewModel)
        {
            model = new BackupDefinitionModel(fileName, nextExecutionTime.Equals(DateTime.MinValue));
        }
        else
        {
            model.RefreshLastBackupSet();
        }

        model.NextExecutionTime = nextExecutionTime;

        if (sessionInfo != null)
        {
            model.UpdateBackupSessionInfo(sessionInfo);
        }
        else
        {
            model.ResetBackupSessionInfo();
        }

        if (isNewModel)
        {
            // Only a new model is handed to UpdateModel, which inserts it. Existing models were
            // changed in place, so they pass null, which only triggers the refresh action.
            this.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.DataBind,
                new Action<BackupDefinitionModel>(this.UpdateModel),
                model);
        }
        else
        {
            this.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.DataBind,
                new Action<BackupDefinitionModel>(this.UpdateModel),
                null);
        }
    }

    /// <summary>
    /// Asks the session service for the definition's session by file name. A null result resets the
    /// model's session info, and any service error is logged instead of propagated.
    /// </summary>
    public void RefreshExecutionState(BackupDefinitionModel model)
    {
        ArgumentChecker.CheckNotNull(model, nameof(model));

        try
        {
            SessionInfoTO executingSession = ClientServiceAccessor.SessionManagementService.GetSessionInfo(
                TypeName.Create<IBackupSession>(),
                model.BackupDefinition.FileName);

            if (executingSession != null)
            {
                model.UpdateBackupSessionInfo(executingSession);
            }
            else
            {
                model.ResetBackupSessionInfo();
            }

            // Called with null because the model is already in the list and was changed in place,
            // so only the refresh action runs.
            this.UpdateModel(null);
        }
        catch (System.Exception ex)
        {
            Logger.Exception(
                ex,
                "Error occurred while refreshing execution state of \"{0}\"",
                model.BackupDefinition.FileName);
        }
    }

    private void ResetUpdateStatesOfModels()
    {
        // When called off the dispatcher thread, the method runs itself synchronously on the
        // dispatcher and returns, so the loop below always runs there.
        if (!this.dispatcher.CheckAccess())
        {
            this.dispatcher.Invoke(new Action(this.ResetUpdateStatesOfModels));
            return;
        }

        foreach (BackupDefinitionModel model in this.definitionModels)
        {
            model.ResetUpdateState();
        }
    }

    private BackupDefinitionModel FindModel(string fileName)
    {
        if (fileName == null)
        {
            return null;
        }

        if (!this.dispatcher.CheckAccess())
        {
            // Runs the lookup synchronously on the dispatcher at Background priority and blocks
            // the calling thread until the result is available.
            return (BackupDefinitionModel)this.dispatcher.Invoke(
                new Func<string, BackupDefinitionModel>(this.FindModel),
                System.Windows.Threading.DispatcherPriority.Background,
                new object[] { fileName });
        }

        // Matches on BackupDefinition.FileName; models without a definition never match.
        int index = ArrayExtension.FindIndex(
            this.definitionModels,
            model => (model?.BackupDefinition != null) && Object.Equals(model.BackupDefinition.FileName, fileName),
            0);

        return index >= 0
            ? this.definitionModels[index]
            : null;
    }

    private void UpdateModel(BackupDefinitionModel model)
    {
        if (!this.dispatcher.CheckAccess())
        {
            this.dispatcher.Invoke(
                new Action<BackupDefinitionModel>(this.UpdateModel),
                System.Windows.Threading.DispatcherPriority.Background,
                new object[] { model });
            return;
        }

        // A null model, or one without a definition, skips the insert but still reaches the
        // refresh action.
        if (model?.BackupDefinition != null)
        {
            int index = ArrayExtension.FindIndex(
                this.definitionModels,
                m => (m?.BackupDefinition != null) && Object.Equals(m.BackupDefinition.FileName, model.BackupDefinition.FileName),
                0);

            if (index >= 0)
            {
                // A model with the same file name is replaced rather than added a second time, so
                // the list keeps one model per file name.
                this.definitionModels[index] = model;
            }
            else
            {
                this.definitionModels.Add(model);
            }
        }

        this.refreshAction();
    }

    private void RemoveOldModels(System.Collections.Generic.Dictionary<string, BackupEntry> relatedObjects)
    {
        if (!this.dispatcher.CheckAccess())
        {
            this.dispatcher.Invoke(
                new Action<System.Collections.Generic.Dictionary<string, BackupEntry>>(this.RemoveOldModels),
                relatedObjects);
            return;
        }

        // Removals are collected first because the collection cannot be changed while it is being
        // enumerated.
        System.Collections.Generic.List<BackupDefinitionModel> toRemove = new System.Collections.Generic.List<BackupDefinitionModel>();

        foreach (BackupDefinitionModel model in this.definitionModels)
        {
            if (!relatedObjects.ContainsKey(model.BackupDefinition.FileName))
            {
                toRemove.Add(model);
            }
        }

        foreach (BackupDefinitionModel model in toRemove)
        {
            this.definitionModels.Remove(model);
        }

        // The refresh action is skipped when nothing was removed.
        if (toRemove.Count > 0)
        {
            this.refreshAction();
        }
    }

    /// <summary>
    /// Mutable holder that merges one file name's settings entry, future schedule and executing
    /// session. Fields a source did not supply stay null.
    /// </summary>
    private sealed class BackupEntry
    {
        private string fileName;

        private ScheduledBackupTO scheduledBackup;

        private SessionInfoTO sessionInfo;

        public string GetFileName() => this.fileName;

        public void SetFileName(string value) => this.fileName = value;

        public ScheduledBackupTO GetScheduledBackup() => this.scheduledBackup;

        public void SetScheduledBackup(ScheduledBackupTO value) => this.scheduledBackup = value;

        public SessionInfoTO GetSessionInfo() => this.sessionInfo;

        public void SetSessionInfo(SessionInfoTO value) => this.sessionInfo = value;
    }
}
