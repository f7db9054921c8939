using System;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Transfer;

namespace GardeNo.Progress {
	/// <summary>The status the the monitor task is in.</summary>
	public enum ProgressMonitorTaskState {
		Started,
		Initial = Started,
		Running,
		Finished,
		Canceled
	}

	/// <summary>
	/// Interface fuer einen stackbasierten Fortschrittsmonitor.
	/// Hauptklassen:  DefaultProgressMonitor (Container), DefaultProgressMonitorTask (TaskInstance).
	/// Funktionsweise: Nach StartTask ist diese Task die "CurrentTask" und das Todo ist TotalWork.
	/// Wird auf einer laufenden Task ein StartTask ausgef端hrt, dann ist diese ChildCount und die neue Task die "CurrentTask".
	/// Interner Ablauf: Bei einem Worked wird es das CurrentTask.Worked durchgef端hrt: Solange DoneWork + Work < TotalWork ist bleibt die CurrentTask aktiv, Aufruf an den Parent (TotalWork) also DoneWork+=Work.
	/// Wird DoneWork größer TotalWork, dann DoneWork=TotalWork und Infoaufruf an den Parent //DoneWork=-, //Parent.Work.
	/// Bei Erreichen des TotalWorks wird wiederum eine Infoaufruf an den Parent gegeben: DoneWork-- //DoneWork+ Work bzw. bei Count==1:SprentTask Work.
	/// Work 100 jeweils f端r Task 1..5, dann je 20, 40, 20 (wegen Worked >) Aufruf 1: SubTask 100 Work 100, Aufruf 2: Task 5: 0 120 Parent 2: 20 100, Aufruf 3..5 Task 4/3/2 : 0 120, Parent 1/2/3: 40 100, Aufruf 6 Task 1: 0 120, Parent nach Ende 0, Aufruf 7: Task 5 : 20 120, Parent 2: 20 100, Aufruf 8..5 Task 4/3/2: 40 120 Parent 1/2/3: 20 100, Aufruf 6 Task 1: 20 120, Parent 1 20 100
	/// Wird mit StartTask eine Unterklasse gebildet, dann Work der Übergeordnete Work-Zähler, um 1 (mit Subtask-Angabe um diese Anzahl)erhöht. Wird über TotalWork eine Anzahl angekündigt, wird um eins weniger (weil eine Task gestartet worden ist) erhöht.
	/// Normales Ende mit Finish: Wird die Unterklasse mit Finish beendet, dann zählt der Parent loscenter
	/// Abbruch mit Cancel: State ist Canceled und FinishTaskCancel wird jede Task der Baumhierarchie an den Parent gegeben.
	/// </summary>
	public interface IProgressMonitorTask : IProgressMonitor, IDisposable {
		/// <summary>An id string identifying the type of task. The id string may include
		///	placeholders for task arguments ("{taskArgumentName}") that are used to create
		///	the visual message for this task instance by using the format(), textString
		///	or message() method.</summary>
		string ID { get; }

		/// <summary>The parent task, if this is a subtask. As ProgressMonitor represents only one task each,
		/// since all tasks are under this supervision. Thus the IProgressMonitor is exclusively asking
		/// for the substask real parent task.
		/// The parent of an IProgressMonitor is null.</summary>
		IProgressMonitorTask Parent { get; }
		/// <summary>The integer value specifying the state of the task; one of the constants STARTED, RUNNING, FINISHED, and CANCELED.</summary>
		ProgressMonitorTaskState State { get; }
		/// <summary>true, if this is the current task, meaning all worked, are referring to this task.
		/// Since all work sets in before next task start, this will happen quite seldom.</summary>
		bool IsCurrent { get; }

		/// <summary>Generic access to task specific arguments. This might be used to act as central repository of task state and a generic means to set task behavior
		///	or to reflect task behavior in visual elements, esp. the tree view, for example by setting tags,
		///	color or sorting the representational nodes or tailoring the task visualization.</summary>
		/// <param name="IPropertyArgumentName">The File property to fetch.</param>
		/// <returns>The property value or null if the property does not exist.</returns>
		object this[string argumentName] { get; set; }

		string[] ArgumentNames { get; }

		/// <summary>Format the passed string replacing task arguments.</summary>
		/// <param name="IPropertyMessage">The message with message placeholders. Placeholders are dynamically resolved via getProperty().</param>
		/// <returns>A string in which all valid placeholders were substituted with
		///	property values retrieved via getProperty() or invalid or null properties
		///	were removed.</returns>
		string FormatMessage(string message);

		/// <summary>The ammount of work, that is has been worked off in this task for become part of the parent task.<summary>
		long ParentWork { get; }

		/// <summary>Total amount of work that should be done when task is finished. Note that this can
		///	be adjusted-via setSubtaskWork (called on the parent, i.e., this task)
		///	or setTotalWork (called on this task itself)-during the tasks execution when
		///	more accurate information on the task's actual progress is available.</summary>
		long TotalWork { set; get; }

		/// <summary>Specifies the stack depth of the task. For the root task, this is 0; for all tasks,
		///	this is 1 plus the value returned by getParentTask. Value is updated dynamically as
		///	subtasks are added or removed.</summary>
		int TaskStackDepth { get; }

		/// <summary>The ammount of work, that had been worked off, on the current task..</summary>
		long SubtaskWork { set; get; }

		/// <summary>The ammount of work, that had been done in this task.</summary>
		long CurrentWork { get; }

		/// <summary>true, with interconnected total-work, but work is still running and the next subtask sents a new total work.</summary>
		bool IsTotalWorkTerminated { get; }

		/// <summary>The CalculateProgress delegate allows to reimplement the calculation method for this task progress.
		/// The method will be called everytime, the estimated progress 0 ... 100 is updated.<summary>
		CalculateProgress CustomCalculateProgressMethod { get; set; }

		/// <summary>This method is called by the client (the progress type client, e.g., a good reader)
		///	to indicate that some work has been accomplished and thus the client is
		///	making progress at accomplishing the tasks at hand.</summary>
		/// <param name="work">An integer specifying how much work has been accomplished since
		///	the last work() call.</param>
		void Worked(long work);

		/// <summary>This method is called by the client (the progress type client, i.e., the work thread type, typically at the end of the task's run() method.</summary>
		void Finish();

		/// <summary>Start a new task. The new task is a subtask of the task running in this thread. When a client wants to
		///	subdivide its task into substeps, it starts another subtask by calling this method.
		///	The begin() call will set the total work of the new task either explicitly with the
		///	total parameter, or the parameter will be -1.</summary>
		/// <param name="id">A string identifying the task's type; setting this parameter
		///	allows code deep down in the task hierarchy to participate in the task visualization by
		///	reacting on the particular task just being executed.</param>
		/// <param name="subtaskWork">Amount of work that will be added to the parent tasks total work when the subtask is finished.</param>
		/// <param name="totalWork">
		///	Total amount of work that will be accomplished by the subtask's client.
		///	This needs to be the product of the subtask instances expected total work of the
		///	client itself and all expected total work of all its subtasks.
		///	Specifying a non-negative total value helps the user to estimate the tasks progress. However,
		///	-1 can be specified if the total is not know yet in which case the task's progress is indicated
		///	by showing the amount of work already accomplished.</param>
		/// <param name="argName1">Optional argument name. Used to set useful attributes on the task, which can be formatted by the message.</param>
		/// <param name="argValue1">Argument value.</param>
		/// <returns>The new task.</returns>
		IProgressMonitorTask StartTask(string id, long subtaskWork = -1, long totalWork = -1,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null
						);


		/// <summary>Start a new task, running in parallel to the other tasks. As use of parallelism is declared
		/// by intention with this method, no subtasks are supported. Also the work of these tasks is not
		/// added to the parent. The new task is used as separate task by the ProgressMonitor. Meaning
		/// all monitoring and reporting reflects the nesting, but not the work executed for the task itself.
		/// Note: Of course the subtasks started within this task, will add and substrate their work from
		/// this task normally, since the work is thereby contained in this task.</summary>
		/// <param name="id">A string identifying the task's type; setting this parameter
		///	allows code deep down in the task hierarchy to participate in the task visualization by
		///	reacting on the particular task just being executed.</param>
		/// <param name="subtaskWork">Amount of work that will be added to the parent tasks total work when the subtask is finished.</param>
		/// <param name="totalWork">
		///	Total amount of work that will be accomplished by the subtask's client.
		///	This needs to be the product of the subtask instances expected total work of the
		///	client itself and all expected total work of all its subtasks.
		///	Specifying a non-negative total value helps the user to estimate the tasks progress. However,
		///	-1 can be specified if the total is not know yet in which case the task's progress is indicated
		///	by showing the amount of work already accomplished.</param>
		/// <param name="argName1">Optional argument name. Used to set useful attributes on the task, which can be formatted by the message.</param>
		/// <param name="argValue1">Argument value.</param>
		/// <returns>The new task.</returns>
		IProgressMonitorTask StartTaskParallel(string id, long subtaskWork = -1, long totalWork = -1,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null
						);

	}
}
