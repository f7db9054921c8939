// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler, a wrapper of the Windows Task Scheduler
// COM service; under Mono `new TaskService()` throws and a finalizer then ends the process). Only the members the
// engine's SchedulingService calls. Each registered task (definition, triggers, enabled state) is kept as an XML
// file in a folder of this machine (TaskService.StoreDirectory, one sub directory per task folder), so it outlives
// the process; NextRunTime is worked out from the triggers. Nothing runs the tasks' actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType { None, Password, S4U, InteractiveToken, Group, ServiceAccount, InteractiveTokenOrPassword }
    public enum TaskRunLevel { LUA, Highest }
    public enum TaskCreation { Create = 2, Update = 4, Disable = 8, DontAddPrincipalAce = 0x10, IgnoreRegistrationTriggers = 0x20, CreateOrUpdate = 6 }

    [Flags]
    public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 0x10, Friday = 0x20, Saturday = 0x40, AllDays = 0x7F }

    [Flags]
    public enum MonthsOfTheYear : short
    {
        January = 1, February = 2, March = 4, April = 8, May = 0x10, June = 0x20, July = 0x40, August = 0x80,
        September = 0x100, October = 0x200, November = 0x400, December = 0x800, AllMonths = 0xFFF
    }

    /// <summary>Entry point; the store lives in <see cref="StoreDirectory"/>.</summary>
    public sealed class TaskService : IDisposable
    {
        public static string StoreDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaskScheduler");

        public TaskService() { Directory.CreateDirectory(StoreDirectory); }

        /// <summary>
        /// This stub returns a fixed value, whereas the library reports the highest version that
        /// the Task Scheduler of the running system supports.
        /// </summary>
        public Version HighestSupportedVersion => new Version(1, 4);

        public TaskFolder RootFolder => new TaskFolder(this, StoreDirectory, "\\");

        public TaskDefinition NewTask() => new TaskDefinition();

        public Task FindTask(string name, bool searchAllFolders = true)
        {
            var folders = new List<TaskFolder> { RootFolder };
            for (var i = 0; i < folders.Count; i++)
            {
                var task = folders[i].Tasks.FirstOrDefault(t => t.Name == name);
                if (task != null) return task;
                if (searchAllFolders) folders.AddRange(folders[i].SubFolders);
            }
            return null;
        }

        public void Dispose() { }
    }

    public sealed class TaskFolder
    {
        private readonly TaskService service;
        private readonly string directory;

        internal TaskFolder(TaskService service, string directory, string name)
        {
            this.service = service;
            this.directory = directory;
            Name = name;
        }

        public string Name { get; }

        public IEnumerable<TaskFolder> SubFolders =>
            Directory.GetDirectories(directory).Select(d => new TaskFolder(service, d, Path.GetFileName(d))).ToList();

        public IEnumerable<Task> Tasks =>
            Directory.GetFiles(directory, "*.xml").Select(Task.Load).Where(t => t != null).ToList();

        public TaskFolder CreateFolder(string subFolderName)
        {
            var path = Path.Combine(directory, subFolderName);
            Directory.CreateDirectory(path);
            return new TaskFolder(service, path, subFolderName);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            var file = FileOf(name);
            if (File.Exists(file)) File.Delete(file);
            else if (exceptionOnNotExists) throw new FileNotFoundException("Task not found: " + name, file);
        }

        /// <summary>
        /// This stub ignores the password argument, whereas the library passes it on to the Task
        /// Scheduler service, which needs it to store the credentials for the Password logon type.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
                                           string password = null, TaskLogonType logonType = TaskLogonType.S4U)
        {
            var file = FileOf(path);
            if (createType == TaskCreation.Create && File.Exists(file)) throw new IOException("Task exists already: " + path);
            if (createType == TaskCreation.Update && !File.Exists(file)) throw new FileNotFoundException("Task not found: " + path, file);
            definition.Principal.UserId = userId;
            definition.Principal.LogonType = logonType;
            var task = new Task { Name = path, Definition = definition, Enabled = (createType & TaskCreation.Disable) == 0, File = file };
            task.Save();
            return task;
        }

        private string FileOf(string taskName) => Path.Combine(directory, Uri.EscapeDataString(taskName) + ".xml");
    }

    /// <summary>A registered task as stored in its file.</summary>
    public sealed class Task
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public TaskDefinition Definition { get; set; }
        [XmlIgnore] internal string File;

        private static readonly XmlSerializer SERIALIZER = new XmlSerializer(typeof(Task));

        internal static Task Load(string file)
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(file))
                {
                    var task = (Task)SERIALIZER.Deserialize(stream);
                    task.File = file;
                    return task;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal void Save()
        {
            using (var stream = System.IO.File.Create(File)) SERIALIZER.Serialize(stream, this);
        }

        /// <summary>Next start of any trigger after now; <see cref="DateTime.MinValue"/> if none or disabled.</summary>
        [XmlIgnore]
        public DateTime NextRunTime
        {
            // This stub works the value out from the stored triggers alone and looks only five
            // years ahead, whereas the library asks the Task Scheduler service for it.
            get
            {
                if (!Enabled || !Definition.Settings.Enabled) return DateTime.MinValue;
                var now = DateTime.Now;
                var times = Definition.Triggers.Where(t => t.Enabled).Select(t => t.NextRun(now)).Where(t => t > DateTime.MinValue).ToList();
                return times.Count == 0 ? DateTime.MinValue : times.Min();
            }
        }
    }

    public sealed class TaskDefinition
    {
        public string Data { get; set; }
        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();
        public TaskSettings Settings { get; set; } = new TaskSettings();
        public TriggerCollection Triggers { get; set; } = new TriggerCollection();
        public ActionCollection Actions { get; set; } = new ActionCollection();
    }

    public sealed class RegistrationInfo
    {
        public string Author { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
        public DateTime Date { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public sealed class TaskSettings
    {
        public bool Enabled { get; set; } = true;
        public bool WakeToRun { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool RunOnlyIfIdle { get; set; }
        public IdleSettings IdleSettings { get; set; } = new IdleSettings();
    }

    public sealed class IdleSettings
    {
        [XmlIgnore] public TimeSpan IdleDuration { get; set; } = TimeSpan.FromMinutes(10);
        [XmlElement("IdleDuration")] public long IdleDurationTicks { get => IdleDuration.Ticks; set => IdleDuration = new TimeSpan(value); }
    }

    public sealed class RepetitionPattern
    {
        [XmlIgnore] public TimeSpan Interval { get; set; }
        [XmlIgnore] public TimeSpan Duration { get; set; }
        [XmlElement("Interval")] public long IntervalTicks { get => Interval.Ticks; set => Interval = new TimeSpan(value); }
        [XmlElement("Duration")] public long DurationTicks { get => Duration.Ticks; set => Duration = new TimeSpan(value); }
    }

    public sealed class TriggerCollection : List<Trigger>
    {
        public new TTrigger Add<TTrigger>(TTrigger trigger) where TTrigger : Trigger
        {
            base.Add(trigger);
            return trigger;
        }
    }

    public sealed class ActionCollection : List<ExecAction>
    {
    }

    public sealed class ExecAction
    {
        public ExecAction() { }

        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    [XmlInclude(typeof(TimeTrigger)), XmlInclude(typeof(DailyTrigger)), XmlInclude(typeof(WeeklyTrigger)), XmlInclude(typeof(MonthlyTrigger))]
    public abstract class Trigger
    {
        public bool Enabled { get; set; } = true;
        public DateTime StartBoundary { get; set; } = DateTime.Now;
        public RepetitionPattern Repetition { get; set; } = new RepetitionPattern();

        /// <summary>Whether the trigger starts on this day (time of day cut off).</summary>
        protected abstract bool FiresOn(DateTime day);

        /// <summary>First start after <paramref name="now"/>: the start time on each day the trigger fires,
        /// repeated by <see cref="Repetition"/>; looks five years ahead.</summary>
        internal DateTime NextRun(DateTime now)
        {
            var first = now < StartBoundary ? StartBoundary.Date : now.Date;
            for (var day = first; day <= first.AddYears(5); day = day.AddDays(1))
            {
                if (day < StartBoundary.Date || !FiresOn(day)) continue;
                var start = day + StartBoundary.TimeOfDay;
                if (Repetition.Interval <= TimeSpan.Zero)
                {
                    if (start > now) return start;
                    continue;
                }
                // With a zero duration, this stub stops the repetition one day after each start,
                // whereas Task Scheduler repeats indefinitely when no duration is given.
                var end = start + (Repetition.Duration > TimeSpan.Zero ? Repetition.Duration : TimeSpan.FromDays(1));
                for (var time = start; time < end; time += Repetition.Interval)
                    if (time > now) return time;
            }
            return DateTime.MinValue;
        }
    }

    public sealed class TimeTrigger : Trigger
    {
        public TimeTrigger() { }
        public TimeTrigger(DateTime startBoundary) { StartBoundary = startBoundary; }
        protected override bool FiresOn(DateTime day) => day == StartBoundary.Date;
    }

    public sealed class DailyTrigger : Trigger
    {
        public DailyTrigger() : this(1) { }
        public DailyTrigger(short daysInterval) { DaysInterval = daysInterval; }
        public short DaysInterval { get; set; }
        protected override bool FiresOn(DateTime day) => (day - StartBoundary.Date).Days % Math.Max((short)1, DaysInterval) == 0;
    }

    public sealed class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger() : this(DaysOfTheWeek.Sunday, 1) { }

        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }

        protected override bool FiresOn(DateTime day)
        {
            var firstWeek = StartBoundary.Date.AddDays(-(int)StartBoundary.DayOfWeek);
            return ((day - firstWeek).Days / 7) % Math.Max((short)1, WeeksInterval) == 0
                   && ((int)DaysOfWeek & (1 << (int)day.DayOfWeek)) != 0;
        }
    }

    public sealed class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger() : this(1) { }

        public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear = MonthsOfTheYear.AllMonths)
        {
            DaysOfMonth = new[] { dayOfMonth };
            MonthsOfYear = monthsOfYear;
        }

        public int[] DaysOfMonth { get; set; }
        public MonthsOfTheYear MonthsOfYear { get; set; }
        public bool RunOnLastDayOfMonth { get; set; }

        protected override bool FiresOn(DateTime day) =>
            ((int)MonthsOfYear & (1 << (day.Month - 1))) != 0
            && ((DaysOfMonth ?? new int[0]).Contains(day.Day) || RunOnLastDayOfMonth && day.AddDays(1).Day == 1);
    }
}
