/*
 * Displays one backup definition taken from the DataContext, showing either the last or the next
 * backup date and time depending on LastBackupDisplayMode. Changing either the mode or the data
 * context refills every text field. Outside touch mode the start and delete buttons fade in on
 * hover and fade out on leave. Clicks on the three buttons become bubbling Open, Start and Delete
 * routed events for ancestors to handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using GardeNo.HardlinkBackup.UI.DialogCore;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls {
  public partial class BackupDefinitionControl : UserControl {
    // last or next backup in data
    private bool lastBackupDisplayMode = true;
    public bool LastBackupDisplayMode {
      get {
        return this.lastBackupDisplayMode;
      }
      // Setting the mode refreshes the displayed fields at once, even when the value has not
      // changed.
      set {
        this.lastBackupDisplayMode = value;
        this.SetDataDependingOnDisplayMode();
      }
    }

    private BackupDefinitionModel BackupDefinitionModel {
      get {
        // A DataContext of another type makes this cast throw, while a null DataContext yields
        // null, which SetDataDependingOnDisplayMode checks for.
        return (BackupDefinitionModel) this.DataContext;
      }
    }

    // Events
    public static readonly RoutedEvent OpenEvent = EventManager.RegisterRoutedEvent(
        "Open", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( BackupDefinitionControl ) );
    /// <summary>
    /// All three events bubble, so an ancestor such as a list can subscribe once; RaiseEvent sets
    /// this control as the source.
    /// </summary>
    public static readonly RoutedEvent StartEvent = EventManager.RegisterRoutedEvent(
        "Start", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( BackupDefinitionControl ) );
    public static readonly RoutedEvent DeleteEvent = EventManager.RegisterRoutedEvent(
        "Delete", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( BackupDefinitionControl ) );


    public BackupDefinitionControl() {
      this.InitializeComponent();
      this.StartButton.Content = GlobalStrings.ExecuteButtonContent();
      this.DeleteButton.Content = GlobalStrings.DeleteButtonContent();
      // Touch mode has no hover, so the buttons start at full opacity and the mouse handlers skip
      // their animations.
      if( TO.OptionsTO.Instance.VisualOptions.TouchMode ) {
        this.StartButton.Opacity = 1;
        this.DeleteButton.Opacity = 1;
      }
    }

    private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e ) {
      this.SetDataDependingOnDisplayMode();
    }

    private void SetDataDependingOnDisplayMode() {
      if( this.BackupDefinitionModel != null ) {
        this.FileName.Text = this.BackupDefinitionModel.NiceFileName;
        this.DirectoryText.Text = this.BackupDefinitionModel.DirectoryText;
        this.Title.Text = this.BackupDefinitionModel.Title;
        this.Source.Text = this.BackupDefinitionModel.ShortDescription;
      }
      // The markers switch even when there is no model; in that case the text fields keep whatever
      // they showed before.
      if( this.lastBackupDisplayMode ) {
        this.LastBackupTimeMarker.Visibility = Visibility.Visible;
        this.NextBackupTimeMarker.Visibility = Visibility.Collapsed;
        if( this.BackupDefinitionModel != null ) {
          this.DisplayBackupDate.Text = this.BackupDefinitionModel.LastBackupDate;
          this.DisplayBackupTime.Text = this.BackupDefinitionModel.LastBackupTime;
        }
      }
      else {
        this.LastBackupTimeMarker.Visibility = Visibility.Collapsed;
        this.NextBackupTimeMarker.Visibility = Visibility.Visible;
        if( this.BackupDefinitionModel != null ) {
          this.DisplayBackupDate.Text = this.BackupDefinitionModel.NextBackupDate;
          this.DisplayBackupTime.Text = this.BackupDefinitionModel.NextBackupTime;
        }
      }
    }

    protected override void OnMouseEnter( MouseEventArgs e ) {
      base.OnMouseEnter( e );
      if( !TO.OptionsTO.Instance.VisualOptions.TouchMode ) {
        // The fade lasts 250 ms and starts after a 500 ms delay, so the buttons reach full opacity
        // 750 ms after the pointer enters and a brief pass over the control shows nothing.
        var fadeIn = new DoubleAnimation(
            0, 1, TimeSpan.FromMilliseconds( 250 ) )
          {
            BeginTime = TimeSpan.FromMilliseconds( 500 )
          };
        this.StartButton.BeginAnimation( OpacityProperty, fadeIn );
        this.DeleteButton.BeginAnimation( OpacityProperty, fadeIn );
      }
    }

    protected override void OnMouseLeave( MouseEventArgs e ) {
      base.OnMouseLeave( e );
      if( !TO.OptionsTO.Instance.VisualOptions.TouchMode ) {
        // This fade starts at once from full opacity and replaces any running fade-in on the same
        // property.
        var fadeOut = new DoubleAnimation(
            1, 0, TimeSpan.FromMilliseconds( 250 ) );
        this.StartButton.BeginAnimation( OpacityProperty, fadeOut );
        this.DeleteButton.BeginAnimation( OpacityProperty, fadeOut );
      }
    }

    // delegates to raising

    public event RoutedEventHandler Open {
      // The CLR wrappers delegate to AddHandler and RemoveHandler so that handlers can be attached
      // in XAML or in code.
      add { this.AddHandler( BackupDefinitionControl.OpenEvent, value ); }
      remove { this.RemoveHandler( BackupDefinitionControl.OpenEvent, value ); }
    }
    public event RoutedEventHandler Start {
      add { this.AddHandler( BackupDefinitionControl.StartEvent, value ); }
      remove { this.RemoveHandler( BackupDefinitionControl.StartEvent, value ); }
    }
    public event RoutedEventHandler Delete {
      add { this.AddHandler( BackupDefinitionControl.DeleteEvent, value ); }
      remove { this.RemoveHandler( BackupDefinitionControl.DeleteEvent, value ); }
    }


    // click event handlers

    private void DeleteButton_Click( object sender, RoutedEventArgs e ) {
      this.RaiseEvent( new RoutedEventArgs( BackupDefinitionControl.DeleteEvent ) );
      // Marking the click as handled stops the button's own Click from bubbling further, so
      // parents see only the Delete event.
      e.Handled = true;
    }

    private void StartButton_Click( object sender, RoutedEventArgs e ) {
      this.RaiseEvent( new RoutedEventArgs( BackupDefinitionControl.StartEvent ) );
      e.Handled = true;
    }

    private void SelectButton_Click( object sender, RoutedEventArgs e ) {
      // The select button maps to Open rather than to a separate Select event.
      this.RaiseEvent( new RoutedEventArgs( BackupDefinitionControl.OpenEvent ) );
      e.Handled = true;
    }
  }
}
