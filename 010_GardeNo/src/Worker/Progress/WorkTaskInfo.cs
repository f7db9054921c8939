using System;
using System.Globalization;
using System.Resources;
using System.Runtime.Serialization;

using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Runtime;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker.Progress
{
    /// <summary>
    /// Represents a task for iterative jobs.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WorkTaskInfo : AbstractDeepTO, IEquatable<WorkTaskInfo>, IArgumentAccessible, ITaskInfo
    {
        /// <summary>
        /// Creates a new instance by the specified task identifier.
        /// </summary>
        /// <param name="taskId">
        /// The task identifier.
        /// </param>
        internal WorkTaskInfo(string taskId)
        {
            // The id is required because GetRessourceId and the messages are built from it.
            ArgumentChecker.CheckNotNull(taskId, nameof(taskId));
            TaskId = taskId;
        }

        /// <summary>
        /// The definition of the task identifier.
        /// </summary>
        public static readonly PropertyDefinition TASK_ID_PROPERTY =
            PropertyDefinition.Register<string, WorkTaskInfo>("TaskId", null);
        /// <summary>
        /// The definition of the argument names.
        /// </summary>
        public static readonly PropertyDefinition ARGUMENT_NAMES_PROPERTY =
            PropertyDefinition.Register<string[], WorkTaskInfo>("ArgumentNames", new string[0]);
        /// <summary>
        /// The definition of the argument values.
        /// </summary>
        public static readonly PropertyDefinition ARGUMENT_VALUES_PROPERTY =
            PropertyDefinition.Register<object[], WorkTaskInfo>("ArgumentValues", new object[0]);
        /// <summary>
        /// The definition of the progress.
        /// </summary>
        public static readonly PropertyDefinition PROGRESS_PROPERTY =
            PropertyDefinition.Register<IProgress, WorkTaskInfo>("progress", () => new DefaultProgress());
        /// <summary>
        /// The definition of the size.
        /// </summary>
        public static readonly PropertyDefinition SIZE_PROPERTY =
            PropertyDefinition.Register<long, WorkTaskInfo>("size", 0);
        /// <summary>
        /// The definition of the total units of computation.
        /// </summary>
        public static readonly PropertyDefinition TOTAL_WORK_PROPERTY =
            PropertyDefinition.Register<long, WorkTaskInfo>("totalWork", 0);
        /// <summary>
        /// The definition of the units of computation done.
        /// </summary>
        public static readonly PropertyDefinition WORK_PROPERTY =
            PropertyDefinition.Register<long, WorkTaskInfo>("work", 0);

        /// <summary>
        /// Sets the named arguments.
        /// </summary>
        /// <param name="argName1">
        /// The name of the first argument.
        /// </param>
        /// <param name="argValue1">
        /// The value of the first argument.
        /// </param>
        /// <param name="argName2">
        /// The name of the second argument.
        /// </param>
        /// <param name="argValue2">
        /// The value of the second argument.
        /// </param>
        /// <param name="argName3">
        /// The name of the third argument.
        /// </param>
        /// <param name="argValue3">
        /// The value of the third argument.
        /// </param>
        /// <param name="argName4">
        /// The name of the fourth argument.
        /// </param>
        /// <param name="argValue4">
        /// The value of the fourth argument.
        /// </param>
        /// <param name="argName5">
        /// The name of the fifth argument.
        /// </param>
        /// <param name="argValue5">
        /// The value of the fifth argument.
        /// </param>
        /// <param name="argName6">
        /// The name of the sixth argument.
        /// </param>
        /// <param name="argValue6">
        /// The value of the sixth argument.
        /// </param>
        /// <param name="argName7">
        /// The name of the seventh argument.
        /// </param>
        /// <param name="argValue7">
        /// The value of the seventh argument.
        /// </param>
        /// <param name="argName8">
        /// The name of the eighth argument.
        /// </param>
        /// <param name="argValue8">
        /// The value of the eighth argument.
        /// </param>
        /// <param name="argName9">
        /// The name of the ninth argument.
        /// </param>
        /// <param name="argValue9">
        /// The value of the ninth argument.
        /// </param>
        /// <param name="argName10">
        /// The name of the tenth argument.
        /// </param>
        /// <param name="argValue10">
        /// The value of the tenth argument.
        /// </param>
        public void SetArguments(
            string? argName1 = null, object? argValue1 = null,
            string? argName2 = null, object? argValue2 = null,
            string? argName3 = null, object? argValue3 = null,
            string? argName4 = null, object? argValue4 = null,
            string? argName5 = null, object? argValue5 = null,
            string? argName6 = null, object? argValue6 = null,
            string? argName7 = null, object? argValue7 = null,
            string? argName8 = null, object? argValue8 = null,
            string? argName9 = null, object? argValue9 = null,
            string? argName10 = null, object? argValue10 = null)
        {
            // Pairs whose name is null are skipped, so unused trailing pairs have no effect.
            var keys = new string?[] { argName1, argName2, argName3, argName4, argName5, argName6, argName7, argName8, argName9, argName10 };
            // Values are taken by position, so a value only counts if its name at the same
            // position is set.
            var values = new object[] { argValue1, argValue2, argValue3, argValue4, argValue5, argValue6, argValue7, argValue8, argValue9, argValue10 };
            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                if (key != null)
                {
                    // Going through the indexer replaces existing names in place and appends new
                    // ones at the end.
                    this[key] = values[i];
                }
            }
        }

        /// <summary>
        /// {@inheritDoc}
        /// </summary>
        public override object Clone()
        {
            // The progress is replaced with a new copy so a clone and its source do not share one
            // progress object.
            WorkTaskInfo instance = (WorkTaskInfo)base.Clone();
            instance.Progress = new DefaultProgress(this.Progress);
            return instance;
        }

        /// <summary>
        /// Gets the task identifier.
        /// </summary>
        [DataMember]
        public string TaskId
        {
            get
            {
                return this.GetPropertyValue<string>(TASK_ID_PROPERTY);
            }
            private set
            {
                // The id is checked again here because serialization can also set it.
                ArgumentChecker.CheckNotNull(value, nameof(value));
                this.SetPropertyValue(TASK_ID_PROPERTY, value);
            }
        }

        /// <summary>
        /// Gets the names of the arguments.
        /// </summary>
        [DataMember]
        public string[] ArgumentNames 
        { 
            get
            {
                return GetPropertyValue<string[]>(ARGUMENT_NAMES_PROPERTY);
            }
            private set
            {
                ArgumentChecker.CheckNotNull(value, nameof(value));
                for(int i = 0; i < value.Length; i++)
                {
                    // Names may not contain null, because lookups call Equals on each name.
                    ArgumentChecker.CheckNotNull(value[i], $"item[{i}]");
                }
                SetPropertyValue(ARGUMENT_NAMES_PROPERTY, value);
            }
        }

        /// <summary>
        /// Gets the values of the arguments.
        /// </summary>
        [DataMember]
        public object[] ArgumentValues
        { 
            get
            {
                return GetPropertyValue<object[]>(ARGUMENT_VALUES_PROPERTY);
            }
            private set
            {
                ArgumentChecker.CheckNotNull(value, nameof(value));
                SetPropertyValue(ARGUMENT_VALUES_PROPERTY, value);
            }
        }

        /// <summary>
        /// Gets the progress.
        /// </summary>
        [DataMember]
        public IProgress Progress
        {
            get
            {
                return GetPropertyValue<IProgress>(PROGRESS_PROPERTY);
            }
            private set
            {
                SetPropertyValue(PROGRESS_PROPERTY, value);
            }
        }

        /// <summary>
        /// Gets or sets the size of the result of the task.
        /// </summary>
        [DataMember]
        public long Size
        {
            get 
            { 
                return GetPropertyValue<long>(SIZE_PROPERTY); 
            }
            set 
            { 
                // Negative sizes are stored as zero.
                SetPropertyValue(SIZE_PROPERTY, value < 0 ? 0 : value);
            }
        }

        /// <summary>
        /// Gets the total units of computation.
        /// </summary>
        [DataMember]
        public long TotalWork
        {
            get
            {
                return GetPropertyValue<long>(TOTAL_WORK_PROPERTY);
            } 
            internal set
            {
                // Negative totals are stored as zero, so TotalWork is never below zero.
                SetPropertyValue(TOTAL_WORK_PROPERTY, value < 0 ? 0 : value);
            }
        }

        /// <summary>
        /// Gets the units of computation, that are done.
        /// </summary>
        [DataMember]
        public long Work
        {
            get
            {
                return GetPropertyValue<long>(WORK_PROPERTY);
            }
            internal set
            {
                // Work is kept between zero and TotalWork, so TotalWork must be set first.
                SetPropertyValue(WORK_PROPERTY, value < 0 ? 0 : (value > TotalWork ? TotalWork : value));
            }
        }

        /// <summary>
        /// Gets the value of an argument.
        /// </summary>
        /// <param name="argumentName">
        /// The name of the argument.
        /// </param>
        /// <returns>
        /// The value of an argument.
        /// </returns>
        [DataMember]
        public object? this[string argumentName]
        {
            get
            {
                return GetArgumentValue(argumentName, false);
            }
            set
            {
                ArgumentChecker.CheckNotNull(argumentName, nameof(argumentName));
                // Names and values are two arrays that must stay aligned; the lock keeps
                // concurrent writers from moving them apart.
                lock (this)
                {
                    // find index of the argument
                    int index = this.ArgumentNames.FindIndexOf(argumentName);
                    // doesn't exists
                    if (index < 0)
                    {
                        // get next index
                        index = ArgumentNames.Length;
                        // add arg. name
                        ArgumentNames = ArgumentNames.Add(argumentName);
                    }
                    // value slot exists
                    if (index < ArgumentValues.Length)
                    {
                        // write new value
                        ArgumentValues[index] = value;
                    }
                    // value slot doesn't exist
                    else
                    {
                        // ensure array has the given length
                        ArgumentValues = ArgumentValues.EnsureLength(index + 1);
                        // write new value
                        ArgumentValues[index] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Removes an argument by the specified argument name.
        /// </summary>
        /// <param name="argumentName">
        /// The name of the argument.
        /// </param>
        /// <returns>
        /// The value of the removed argument.
        /// </returns>
        public object? RemoveArgument(string argumentName)
        {
            ArgumentChecker.CheckNotNull(argumentName, nameof(argumentName));
            lock (this)
            {
                // find index of the argument
                int index = ArgumentNames.FindIndexOf(argumentName);
                // doesn't exists
                if (index < 0)
                {
                    // A missing name is not an error; null is returned, just as for a present name
                    // whose value is null.
                    return null;
                }
                else
                {
                    // remember last value
                    object old = ArgumentValues[index];
                    // remove name
                    ArgumentNames = ArgumentNames.Remove(index);
                    // remove value
                    ArgumentValues = ArgumentValues.Remove(index);
                    // returns last value
                    return old;
                }
            }
        }

        /// <summary>
        /// Gets the value of an argument.
        /// </summary>
        /// <param name="argumentName">
        /// The name of the argument.
        /// </param>
        /// <param name="ignoreCase">
        /// Determines whether the case of the name is ignored.
        /// </param>
        /// <returns>
        /// The value of the argument or null.
        /// </returns>
        public object? GetArgumentValue(string argumentName, bool ignoreCase)
        {
            ArgumentChecker.CheckNotNull(argumentName, nameof(argumentName));
            lock (this)
            {
                int index = 0;
                // find correct name ~ identifier
                for (index = 0; index < ArgumentNames.Length; index++)
                {
                    // Lookups are ordinal-like with the invariant culture; only when ignoreCase is
                    // set does casing not matter.
                    if (this.ArgumentNames[index].Equals(argumentName, ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture))
                    {
                        break;
                    }
                }
                // if there is such a name
                if (index < ArgumentNames.Length)
                {
                    // if there is such a value
                    if (index < ArgumentValues.Length)
                    {
                        // return the proper value
                        return ArgumentValues[index];
                    }
                }
                // return null
                return null;
            }
        }

        /// <summary>
        /// Gets the resource identifier of the task's message.
        /// </summary>
        /// <param name="prefix">
        /// The prefix of the identifier.
        /// </param>
        /// <returns>
        /// The resource identifier.
        /// </returns>
        public string GetRessourceId(string? prefix = null)
        {
            // Dots in the id become underscores, e.g. "load.file" with prefix "Task_" gives
            // "Task_load_file".
            return (prefix ?? string.Empty) + TaskId.Replace('.', '_');
        }

        /// <summary>
        /// Formats the task's message, that is read from the specified resources.
        /// </summary>
        /// <param name="resourceManager">
        /// The resources.
        /// </param>
        /// <param name="prefix">
        /// The prefix of the resource identifier.
        /// </param>
        /// <param name="cultureInfo">
        /// The culture of the message.
        /// </param>
        /// <param name="calculateValueDelegates">
        /// The delegates for calculated values.
        /// </param>
        /// <returns>
        /// The formatted message or null.
        /// </returns>
        public string? FormatMessage(ResourceManager resourceManager, string? prefix = null, 
            CultureInfo? cultureInfo = null, params CalculateValueDelegate<WorkTaskInfo>[] calculateValueDelegates)
        {
            ArgumentChecker.CheckNotNull(resourceManager, nameof(resourceManager));
            string id = this.GetRessourceId(prefix);
            // get Resource
            string? message = cultureInfo == null ? resourceManager.GetString(id) : resourceManager.GetString(id, cultureInfo);
            // convert to string
            if(message == null)
            {
                // A missing resource gives null rather than an exception, so callers can fall back
                // to another text.
                return null;
            }
            // return formatted message
            return FormatMessage(message, calculateValueDelegates);
        }

        /// <summary>
        /// Formats the specified message.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="calculateValueDelegates">
        /// The delegates for calculated values.
        /// </param>
        /// <returns>
        /// The formatted message.
        /// </returns>
        public string? FormatMessage(string message, params CalculateValueDelegate<WorkTaskInfo>[] calculateValueDelegates)
        {
            var replacer = TextVariableReplacer.FromText(message, this, GlobalContext.VARIABLE_START_PATTERN,
                GlobalContext.VARIABLE_END_PATTERN, GlobalContext.BEGIN_ESCAPE_PATTERN, GlobalContext.END_ESCAPE_PATTERN);
            // Unknown variables go to the fallback function and errors are ignored, so a bad
            // placeholder does not stop the message.
            replacer.FallBackFunctionName = "DUMMY";
            replacer.IgnoreErrors = true;
            // return formatted string ...
            try
            {
                replacer.RegisterKeyValueAccessor(new CalculatedValueAccessor<WorkTaskInfo>(this, calculateValueDelegates));
                return replacer.ReplacedText;
            }
            catch (Exception ex)
            {
                // Any error while replacing becomes the message text, so formatting never throws
                // to the caller.
                return ex.ToString();
            }
        }

        /// <summary>
        /// Determines whether the specified task information is equal to this one.
        /// </summary>
        /// <param name="other">
        /// The other task information.
        /// </param>
        /// <returns>
        /// Tells whether both are equal.
        /// </returns>
        public bool Equals(WorkTaskInfo other)
        {
            return base.Equals(other);
        }
    }
}
