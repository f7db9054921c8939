/*
 * Runs a delegate on a separate thread while a modal progress window is shown, and returns its
 * result or rethrows its exception on the calling thread. ShowModal starts the work, then blocks
 * in ShowDialog until the worker closes the window through the Dispatcher. The work can report
 * through ProgressMonitor, whose callbacks marshal to the UI thread, update the bar and look up
 * the task's message text in the ResourceManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;
using System.Threading;
using System.Windows;
using GardeNo.Progress;
using GardeNo.UI.Utilities;
using GardeNo.Threading;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs {
	/// <summary>
	/// Interaction logic for ProgressDialog.xaml
	/// </summary>
	public partial class ProgressDialog : Window, INotifyPropertyChanged {

		private string _message;
		/// <summary>
		/// Key carries an exception from the work and Value its return value. The worker thread
		/// writes it, and ShowModal reads it after ShowDialog returns.
		/// </summary>
		private KeyValuePair<Exception, object> _result = new KeyValuePair<Exception, object>(null, null);
		private readonly DefaultProgressMonitor _progressMonitor;
		private readonly ResourceManager _resourceManager;
		private readonly string _resourcePrefix;

        public ProgressDialog(ResourceManager resourceManager, string resourcePrefix = null) {
            InitializeComponent();
            Owner = Application.Current.GetActiveWindow();
            WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

            _resourceManager = resourceManager;
            _resourcePrefix = resourcePrefix;
            DataContext = this;
            // The monitor calls back UpdateProgress on progress and OnCancelEnabledChanged when
            // cancelling becomes possible or impossible.
            _progressMonitor = new DefaultProgressMonitor(UpdateProgress, OnCancelEnabledChanged);
		}

		public event PropertyChangedEventHandler PropertyChanged;
        
        public void ShowModal(Action asyncAction) {
			ShowModal(asyncAction, new object[]{});
		}

		public object ShowModal(Delegate asyncAction, params object[] parameters) {
			ArgumentChecker.CheckNotNull(asyncAction, "asyncAction");
			(Thread.CurrentThread).StartSubThread(delegate(Delegate action, object[] args) {
				try {
					// DynamicInvoke wraps exceptions thrown by the target in
					// TargetInvocationException, so the inner exception is the one stored.
					_result = new KeyValuePair<Exception, object>(null, action.DynamicInvoke(args));
				}
				catch (Exception ex) {
                    //Unwrap action exception
				    _result = ex is System.Reflection.TargetInvocationException
				        ? new KeyValuePair<Exception, object>(ex.InnerException, null)
				        : new KeyValuePair<Exception, object>(ex, null);
				} finally {
					// Closing in finally ends ShowDialog whether the work succeeded or threw.
					Dispatcher.Invoke(Close);
				}
			}, asyncAction, parameters);
			ShowDialog();
			// The work's exception is rethrown on the thread that called ShowModal.
			if (_result.Key != null) {
				throw _result.Key;
			}
			return _result.Value;
		}

		public ResourceManager ResourceManager
		{
			get { return _resourceManager; }
		}

		public string ResourcePrefix {
			get { return _resourcePrefix; }
		}

		public IProgressMonitor ProgressMonitor {
			get { return _progressMonitor; }
		}

        public string Message {
			get { return _message; }
			set {
				_message = value;
				OnPropertyChanged("Message");
			}
		}

        public bool IsCancelEnabled {
			get { return _progressMonitor.CancelEnabled; }
		}

        /// <summary>
        /// Fire the property changed event.
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void UpdateProgress(double taskProgress, IProgressMonitorTask pmTask, IProgressMonitor monitor) {
			if (!Dispatcher.CheckAccess()) {
				Dispatcher.Invoke(new UpdateProgressDelegate(UpdateProgress), taskProgress, pmTask, monitor);
				return;
			}
			Progress.Value = taskProgress;
			if (pmTask.State == ProgressMonitorTaskState.Running) {
				// The resource key is the prefix plus the task ID; for example, prefix "Copy_" and
				// ID "Files" give "Copy_Files". A missing resource leaves the text unchanged.
				string templateString = _resourceManager.GetString(_resourcePrefix == null ? pmTask.ID : _resourcePrefix + pmTask.ID);
				if (templateString != null) {
					Measurement.Text = pmTask.FormatMessage(templateString);
				}
			} else if (pmTask.State == ProgressMonitorTaskState.Finished || pmTask.State == ProgressMonitorTaskState.Canceled) {
				// Finished or canceled tasks clear the text; any other state leaves it as it was.
				Measurement.Text = string.Empty;
			}
		}

		private void OnCancelEnabledChanged(bool cancePossible) {
			if (!Dispatcher.CheckAccess()) {
				Dispatcher.Invoke(new CancelEnabledChangedDelegate(OnCancelEnabledChanged), cancePossible);
				return;
			}
			// The flag value is not used; the notification makes bindings reread IsCancelEnabled
			// from the monitor.
			OnPropertyChanged("IsCancelEnabled");
		}

		private void CancelButtonClicked(object sender, RoutedEventArgs e) {
			if (ProgressMonitor.CancelEnabled) {
				ProgressMonitor.Cancel();
			}
		}
    }
}
