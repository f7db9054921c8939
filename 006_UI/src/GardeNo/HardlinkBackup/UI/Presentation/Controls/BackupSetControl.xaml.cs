/*
 * Shows one backup set, taken from the DataContext, as a tile with delete, mark and protect toggle
 * buttons and an optional directory number badge. Update picks the visible buttons from the set's
 * compatibility, status, managing mode and the BackupMode property, then calls the three Checked
 * handlers with a null sender to set each button's opacity. Mouse enter and leave fade unset
 * buttons in and out, and Ctrl pressed over the tile, caught on the main window, reveals the
 * delete or mark button. A user toggle writes the flag, persists the set when its managing mode
 * changed and refreshes the bindings, and a click raises the bubbling Open event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GardeNo.HardlinkBackup.Engine.Service.Client;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.UI.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
    /// <summary>
    /// Interaction logic for BackupSetControl.xaml
    /// </summary>
    public partial class BackupSetControl : UserControl
    {
        /// <summary>
        /// Brush to color the directory number control of dir 1
        /// </summary>
        public static readonly SolidColorBrush DIR1_BRUSH = new SolidColorBrush(Colors.DimGray);
        /// <summary>
        /// Brush to color the directory number control of dir 2
        /// </summary>
        public static readonly SolidColorBrush DIR2_BRUSH = new SolidColorBrush(Colors.WhiteSmoke);
        /// <summary>
        /// Foreground brush to color the directory number control of dir 1
        /// </summary>
        public static readonly SolidColorBrush DIR1_FBRUSH = new SolidColorBrush(Colors.White);
        /// <summary>
        /// Foreground brush to color the directory number control of dir 2
        /// </summary>
        public static readonly SolidColorBrush DIR2_FBRUSH = new SolidColorBrush(Colors.Black);

        /// <summary>
        /// CLR wrapper over the routed OpenEvent, so handlers attached here go through the
        /// element's routed event store and also receive Open raised by this control as it bubbles.
        /// </summary>
        public event RoutedEventHandler Open
        {
            add { AddHandler(OpenEvent, value); }
            remove { RemoveHandler(OpenEvent, value); }
        }

        /// <summary>
        /// Backup set asociated with this control
        /// </summary>
        public BackupSetTO BackupSet
        {
            // Null when no data context is set, which every handler below checks first; a
            // DataContext of another type makes this cast throw InvalidCastException.
            get { return (BackupSetTO)DataContext; }
        }

        /// <summary>
        /// A new data context can carry a different status, mode and flags, so the button layout is
        /// rebuilt from scratch.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Snapshot of the set's managing mode taken in Update and after each write; the delete and
        /// protect handlers compare against it so the service is called only when a toggle actually
        /// changed the mode.
        /// </summary>
        private BackupSetManagingMode orgManagingMode = BackupSetManagingMode.Auto;

        /// <summary>
        /// Hidden rather than Collapsed is used throughout, so a hidden button keeps its layout
        /// space and the tile does not shift when buttons appear on hover or Ctrl.
        /// </summary>
        private void Update()
        {
            var backupSet = BackupSet;
            if (backupSet != null)
            {
                //Load Summary
                backupSet.EnsureSummaryRead();

                //Store original managing mode to look for changes
                orgManagingMode = backupSet.ManagingMode;

                //Default on
                MarkButton.IsEnabled = true;

                //Update button status
                if (backupSet.IsCompatible)
                {
                    // A modified set offers only the delete button, and only when its mode already
                    // is Delete, so an already marked deletion can still be undone.
                    if (backupSet.BackupStatus == BackupStatus.Modified)
                    {
                        DeleteButton.Visibility = orgManagingMode == BackupSetManagingMode.Delete ? Visibility.Visible : Visibility.Hidden;
                        MarkButton.Visibility = Visibility.Hidden;
                        ProtectButton.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        DeleteButton.Visibility = Visibility.Visible;
                        MarkButton.Visibility = Visibility.Visible;
                        ProtectButton.Visibility = Visibility.Visible;
                    }
                    //Special
                    switch (BackupMode)  // the engine's BackupMode has no TEMP/PENDING/TEMP_TO_RESTORE (this property is never set, so it stays Normal)
                    {
                        case BackupMode.Normal:
                            // Example: a compatible Completed set in Normal mode ends with delete
                            // visible and mark and protect hidden, while a Broken or Created set
                            // keeps all three.
                            if (backupSet.BackupStatus != BackupStatus.Broken && backupSet.BackupStatus != BackupStatus.Created)
                            {
                                MarkButton.Visibility = Visibility.Hidden;
                                ProtectButton.Visibility = Visibility.Hidden;
                            }
                            MarkButton.IsEnabled = true;
                            break;
                    }
                }
                else
                {
                    // An incompatible set can only be deleted, whatever its status.
                    DeleteButton.Visibility = Visibility.Visible;
                    MarkButton.Visibility = Visibility.Hidden;
                    ProtectButton.Visibility = Visibility.Hidden;
                }

                //Update button opacity
                DeleteButtonChecked(null, null);
                // Called with a null sender, like the delete call above, each handler only
                // recomputes its button's opacity and neither writes to the backup set nor
                // refreshes bindings.
                MarkButtonChecked(null, null);
                ProtectButtonChecked(null, null);
            }
        }


        private static AverageDurationCounter averageCounter = new AverageDurationCounter();

        /// <summary>
        /// The cast needs Application.Current.MainWindow to be a HardlinkBackupWindow, otherwise
        /// construction throws InvalidCastException.
        /// </summary>
        public BackupSetControl()
        {
            InitializeComponent();
            var mainWin = (HardlinkBackupWindow)Application.Current.MainWindow;
            // Listening on the main window's preview key events lets Ctrl be seen while the tile
            // has no focus; the second argument removes the wrapper's Invoke from the same event,
            // which gives the wrapper a way to detach itself.
            mainWin.PreviewKeyUp += ((WeakHandler<object, KeyEventArgs, object, object, object>)WeakHandler.Create<object, KeyEventArgs>(OnGlobalKeyUp, (WeakHandler<object, KeyEventArgs, object, object, object> eh) => mainWin.PreviewKeyUp -= eh.Invoke)).Invoke;
            mainWin.PreviewKeyDown += ((WeakHandler<object, KeyEventArgs, object, object, object>)WeakHandler.Create<object, KeyEventArgs>(OnGlobalKeyDown, (WeakHandler<object, KeyEventArgs, object, object, object> eh) => mainWin.PreviewKeyDown -= eh.Invoke)).Invoke;
        }

        #region Container Control Property

        /// <summary>
        /// Setting this property is the trigger for the directory number badge; the callback reads
        /// the calculating delegate from the container's Tag.
        /// </summary>
        public static readonly DependencyProperty ContainerControlProperty =
            DependencyProperty.Register(
                "ContainerControl", typeof(ItemsControl),
                typeof(BackupSetControl),
                new FrameworkPropertyMetadata(null,
                    ContainerControlChangedCallback));
        #endregion

        #region BackupMode Property

        /// <summary>
        /// Defaults to Normal; every change reruns Update so button visibility follows the mode.
        /// </summary>
        public static readonly DependencyProperty BackupModeProperty =
            DependencyProperty.Register(
                "BackupMode", typeof(BackupMode),
                typeof(BackupSetControl),
                new FrameworkPropertyMetadata(BackupMode.Normal,
                    BackupModeChangedCallback));
        #endregion

        #region Open Event

        // Declare a routed event for the check event.
        public static readonly RoutedEvent OpenEvent = EventManager.RegisterRoutedEvent(
            "Open", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BackupSetControl));

        #endregion

        #region Change Callbacks

        //If Property changed then carry out initialization
        private static void ContainerControlChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Clearing the container does nothing, so the badge keeps its last state.
            if (e.NewValue != null)
            {
                BackupSetControl ctl = (BackupSetControl)obj;
                // ReSharper disable PossibleNullReferenceException
                Delegate callback = (Delegate)(((ItemsControl)e.NewValue).Tag);
                // ReSharper restore PossibleNullReferenceException
                if (callback != null)
                {
                    // A Tag that is not a Delegate makes the cast above throw; a null Tag leaves
                    // the badge untouched.
                    ctl.CalculateDirectoryNumber(callback);
                }
            }
        }

        //If Property changed then carry out initialization
        private static void BackupModeChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            BackupSetControl ctl = (BackupSetControl)obj;
            ctl.Update();
        }

        #endregion Change Callback

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            var backupSet = BackupSet;
            if (backupSet == null) return;
            // Ctrl already held when the pointer enters reveals the button Ctrl-over-tile would
            // reveal: delete for Modified sets, mark for Completed ones.
            if ((Keyboard.Modifiers & ModifierKeys.Control) > 0)
            {
                switch (backupSet.BackupStatus)
                {
                    case BackupStatus.Modified:
                        DeleteButton.Visibility = Visibility.Visible;
                        break;
                    case BackupStatus.Completed:
                        MarkButton.Visibility = Visibility.Visible;
                        break;
                }
            }
            // In touch mode there is no hover, so no animation runs and the Checked handlers keep
            // the buttons fully opaque.
            if (!OptionsTO.Instance.VisualOptions.TouchMode)
            {
                // Fades from 0 to 1 over 250 ms after a 500 ms delay; one animation instance is
                // shared by all three buttons.
                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
                                         {
                                             BeginTime = TimeSpan.FromMilliseconds(500)
                                         };
                // Buttons whose flag is set stay opaque, so only unset ones fade in.
                if (!backupSet.IsMarkedForDeletion)
                {
                    DeleteButton.BeginAnimation(OpacityProperty, fadeIn);
                }
                if (!backupSet.IsMarked)
                {
                    MarkButton.BeginAnimation(OpacityProperty, fadeIn);
                }
                if (!backupSet.IsProtected)
                {
                    ProtectButton.BeginAnimation(OpacityProperty, fadeIn);
                }
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            var backupSet = BackupSet;
            if (backupSet == null) return;
            if (!OptionsTO.Instance.VisualOptions.TouchMode)
            {
                // The fade-out starts at once, unlike the delayed fade-in.
                DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
                if (!backupSet.IsMarkedForDeletion)
                {
                    DeleteButton.BeginAnimation(OpacityProperty, fadeOut);
                }
                if (!backupSet.IsMarked)
                {
                    MarkButton.BeginAnimation(OpacityProperty, fadeOut);
                }
                if (!backupSet.IsProtected)
                {
                    ProtectButton.BeginAnimation(OpacityProperty, fadeOut);
                }
            }
            // Undoes a Ctrl reveal on leaving, unless the revealed button's flag is set and it
            // must stay shown.
            if (backupSet.BackupStatus == BackupStatus.Modified && !backupSet.IsMarkedForDeletion)
            {
                DeleteButton.Visibility = Visibility.Hidden;
            }
            if (backupSet.BackupStatus == BackupStatus.Completed && !backupSet.IsMarked)
            {
                MarkButton.Visibility = Visibility.Hidden;
            }
        }

        private void OnGlobalKeyDown(object sender, KeyEventArgs e)
        {
            var backupSet = BackupSet;
            if (backupSet == null) return;
            // IsMouseOver limits the reveal to the tile under the pointer, since every tile
            // receives the window's key events.
            if ((e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) && IsMouseOver)
            {
                switch (backupSet.BackupStatus)
                {
                    case BackupStatus.Modified:
                        DeleteButton.Visibility = Visibility.Visible;
                        // Opacity is set directly because the Ctrl reveal must show the button at
                        // once, without waiting for a fade.
                        DeleteButton.Opacity = 1;
                        break;
                    case BackupStatus.Completed:
                        MarkButton.Visibility = Visibility.Visible;
                        MarkButton.Opacity = 1;
                        break;
                }
            }
        }

        private void OnGlobalKeyUp(object sender, KeyEventArgs e)
        {
            // The window event is passed to this control's own key-up handling before the Ctrl
            // check.
            OnKeyUp(e);
            var backupSet = BackupSet;
            if (backupSet == null) return;
            // Releasing Ctrl over the tile hides what Ctrl-down revealed, again only while the
            // related flag is unset.
            if ((e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) && IsMouseOver)
            {
                if (backupSet.BackupStatus == BackupStatus.Modified && !backupSet.IsMarkedForDeletion)
                {
                    DeleteButton.Visibility = Visibility.Hidden;
                }
                if (backupSet.BackupStatus == BackupStatus.Completed && !backupSet.IsMarked)
                {
                    MarkButton.Visibility = Visibility.Hidden;
                }
            }
        }

        #region Container Control Wrapper

        /// <summary>
        /// Non visual control containing backup sets
        /// </summary>
        public ItemsControl ContainerControl
        {
            get
            {
                return (ItemsControl)GetValue(ContainerControlProperty);
            }
            set
            {
                SetValue(ContainerControlProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// Mode of the backup set
        /// </summary>
        public BackupMode BackupMode
        {
            get { return (BackupMode)GetValue(BackupModeProperty); }
            set { SetValue(BackupModeProperty, value); }
        }

        /// <summary>
        /// Returns without change when either the delegate or the backup set is missing, so the
        /// badge depends on the order in which ContainerControl and DataContext arrive.
        /// </summary>
        public void CalculateDirectoryNumber(Delegate calcNumberFunc)
        {
            if (calcNumberFunc == null) return;
            var backupSet = BackupSet;
            if (backupSet == null) return;
            // The delegate is called with the target directory and must return an int; a null or
            // non-int result throws on unboxing.
            int dirNumber = (int)calcNumberFunc.DynamicInvoke(backupSet.TargetDirectory);
            // Zero or a negative number collapses the badge and frees its space.
            if (dirNumber <= 0)
            {
                NumberBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                NumberText.Text = dirNumber.ToString();
                NumberBox.Visibility = Visibility.Visible;
                // Example: 1 gives a DimGray box with white text, while 2 or any higher number
                // gives WhiteSmoke with black text.
                NumberBox.Background = dirNumber == 1 ? DIR1_BRUSH : DIR2_BRUSH;
                NumberText.Foreground = dirNumber == 1 ? DIR1_FBRUSH : DIR2_FBRUSH;
            }
        }

        private void DeleteButtonChecked(object sender, RoutedEventArgs e)
        {
            var backupSet = BackupSet;
            if (backupSet == null) return;
            // A null IsChecked, the indeterminate state, counts as unchecked.
            bool inCheck = DeleteButton.IsChecked.HasValue && DeleteButton.IsChecked.Value;
            // A non-null sender means a real user toggle, so only then is the flag written to the
            // backup set.
            if (sender != null) backupSet.IsMarkedForDeletion = inCheck;
            // Setting the flag can change the managing mode; only then is the set written through
            // the service, and the snapshot is updated so toggling back is written again.
            if (sender != null && orgManagingMode != backupSet.ManagingMode)
            {
                ClientServiceAccessor.HardlinkBackupService.WriteBackupSet(backupSet);
                orgManagingMode = backupSet.ManagingMode;
            }
            // Example: unchecked, pointer elsewhere, touch off gives 0, leaving the button
            // invisible but still in place and clickable.
            DeleteButton.Opacity = inCheck || IsMouseOver || OptionsTO.Instance.VisualOptions.TouchMode ? 1 : 0;
            if (sender != null)
            {
                RefreshBindings();
            }
        }

        /// <summary>
        /// Unlike the delete and protect handlers, this one writes nothing to the backup set and
        /// only sets opacity and refreshes bindings.
        /// </summary>
        private void MarkButtonChecked(object sender, RoutedEventArgs e)
        {
            bool inCheck = MarkButton.IsChecked.HasValue && MarkButton.IsChecked.Value;
            MarkButton.Opacity = inCheck || IsMouseOver || OptionsTO.Instance.VisualOptions.TouchMode ? 1 : 0;
            if (sender != null)
            {
                RefreshBindings();
            }
        }

        private void ProtectButtonChecked(object sender, RoutedEventArgs e)
        {
            var backupSet = BackupSet;
            if (backupSet == null) return;
            bool inCheck = ProtectButton.IsChecked.HasValue && ProtectButton.IsChecked.Value;
            // Same flow as the delete handler, applied to the protection flag.
            if (sender != null) backupSet.IsProtected = inCheck;
            if (sender != null && orgManagingMode != backupSet.ManagingMode)
            {
                ClientServiceAccessor.HardlinkBackupService.WriteBackupSet(backupSet);
                orgManagingMode = backupSet.ManagingMode;
            }
            ProtectButton.Opacity = inCheck || IsMouseOver || OptionsTO.Instance.VisualOptions.TouchMode ? 1 : 0;
            if (sender != null)
            {
                RefreshBindings();
            }
        }

        /// <summary>
        /// Run only after a user toggle, so the border, status, file name and date elements show
        /// the set after its flags changed.
        /// </summary>
        private void RefreshBindings()
        {
            Border.UpdateBindingTarget();
            Status.UpdateBindingTarget();
            Filename.UpdateBindingTarget();
            BackupDate.UpdateBindingTarget();
        }

        private void BackupSetOnClick(object sender, RoutedEventArgs e)
        {
            // Open bubbles from this control, so an ancestor handles opening; marking the click
            // handled stops the click itself from bubbling on.
            RaiseEvent(new RoutedEventArgs(OpenEvent));
            e.Handled = true;
        }

        /// <summary>
        /// Swallows the click so it stops bubbling to ancestors.
        /// </summary>
        private void DummyButtonOnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

    }
}
