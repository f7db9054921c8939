namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using GardeNo.HardlinkBackup.Engine.FileVariant;
    using GardeNo.Transfer;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Extensions;

    /// <summary>
    /// Option values live in registered property definitions, so defaults, change notification,
    /// equality and copying are handled by the base class rather than by fields.
    /// </summary>
    [Serializable]
    [DataContract]
    [XmlRoot( ElementName = "options" )]
    public class BackupOptionsTO : AbstractDeepTO, IEquatable<BackupOptionsTO>
    {
        #region properties

        /// <summary>A minimum time-span that must be waited until a target-device is online.</summary>
        public static readonly TimeSpan MINIMUM_TARGET_OFFLINE_TIMEOUT = TimeSpan.FromMinutes( 5 );
        /// <summary>
        /// Default used when waiting is switched on while the timeout still holds the minimum.
        /// </summary>
        public static readonly TimeSpan DEFAULT_TARGET_OFFLINE_TIMEOUT = TimeSpan.FromHours( 8 );

        /// <summary>Whether or not to preserve all meta-data from duplicated and copied files.</summary>
        public static readonly PropertyDefinition COPY_ALL_META_DATA_PROPERTY = PropertyDefinition.Register<bool, BackupOptionsTO>( nameof( CopyAllMetaData ), false );

        /// <summary>Whether or not to preserve security-descriptors from duplicated and copied files.</summary>
        public static readonly PropertyDefinition COPY_SECURITY_INFORMATION_PROPERTY = PropertyDefinition.Register<bool, BackupOptionsTO>( nameof( CopySecurityInformation ), false );

        /// <summary>Whether or not to use volume shadow copes for file accesses.</summary>
        public static readonly PropertyDefinition USE_VOLUMNE_SHADOW_COPIES_PROPERTY = PropertyDefinition.Register<bool, BackupOptionsTO>( nameof( UseVolumneShadowCopies ), true );

        /// <summary>How and if files from the target-set may be reused in terms of meta-data and data-copies.</summary>
        public static readonly PropertyDefinition INDEX_MODE_PROPERTY = PropertyDefinition.Register<IndexMode, BackupOptionsTO>( nameof( IndexMode ), IndexMode.UseAndCreateIndex );

        /// <summary>Whether or not to apply moves-detection.</summary>
        public static readonly PropertyDefinition MOVE_DETECTION_MODE_PROPERTY = PropertyDefinition.Register<MoveDetectionMode, BackupOptionsTO>( nameof( MoveDetectionMode ), MoveDetectionMode.Off );

        /// <summary>Whether or not to apply duplicates-detection upon a second pass.</summary>
        public static readonly PropertyDefinition DUPLICATE_DETECTION_PROPERTY = PropertyDefinition.Register<bool, BackupOptionsTO>( nameof( DuplicateDetection ), false );

        /// <summary>Whether or not to recalculate pseudo checksums for files that have none.</summary>
        public static readonly PropertyDefinition RECALC_MISSING_CHECKSUMS_PROPERTY = PropertyDefinition.Register<bool, BackupOptionsTO>( nameof( RecalcMissingChecksums ), false );
        
        /// <summary>How long the handler shall wait until the target-device is online or no longer blocked.</summary>
        public static readonly PropertyDefinition TARGET_OFFLINE_TIMEOUT_PROPERTY = PropertyDefinition.Register<TimeSpan, BackupOptionsTO>( nameof( TargetOfflineTimeout ), MINIMUM_TARGET_OFFLINE_TIMEOUT, nameof( TargetOfflineTimeoutMinutes ) );

        /// <summary>Whether or not to trigger an action when the backup handler has finished its operation (successfully or not).</summary>
        public static readonly PropertyDefinition FINISH_ACTION_PROPERTY = PropertyDefinition.Register<BackupFinishAction, BackupOptionsTO>( nameof( FinishAction ), BackupFinishAction.Nothing );

        /// <summary>The external command and its potential arguments that shall be started as a subprocess before running the backup. If the variable is null then this feature is disabled.</summary>
        public static readonly PropertyDefinition PRE_BACKUP_COMMAND_PROPERTY = PropertyDefinition.Register<string, BackupOptionsTO>( nameof( PreBackupCommand ), null, nameof( PreBackupCommandExe ), nameof( PreBackupCommandArgs ), nameof( IsPreBackupCommandEnabled ) );

        /// <summary>The external command and its potential arguments that shall be started as a subprocess after a backup has run. If the variable is null then this feature is disabled.</summary>
        public static readonly PropertyDefinition POST_BACKUP_COMMAND_PROPERTY = PropertyDefinition.Register<string, BackupOptionsTO>( nameof( PostBackupCommand ), null, nameof( PostBackupCommandExe ), nameof( PostBackupCommandArgs ), nameof( IsPostBackupCommandEnabled ) );

        /// <summary>How to handle inner directory-links that may be reached within a symbolic linked directory.</summary>
        public static readonly PropertyDefinition INNER_LINK_BEHAVIOUR_PROPERTY = PropertyDefinition.Register<LinkTraversalBehaviour, BackupOptionsTO>( nameof( InnerLinkBehaviour ), LinkTraversalBehaviour.Splice );

        /// <summary>How to handle outer directory-links that may be reached within a symbolic linked directory.</summary>
        public static readonly PropertyDefinition OUTER_LINK_BEHAVIOUR_PROPERTY = PropertyDefinition.Register<LinkTraversalBehaviour, BackupOptionsTO>( nameof( OuterLinkBehaviour ), LinkTraversalBehaviour.Splice );

        /// <summary>The rule by which to create backup-set names.</summary>
        public static readonly PropertyDefinition BACKUPSET_NAMING_RULE_PROPERTY = PropertyDefinition.Register<string, BackupOptionsTO>( nameof( BackupSetNamingRule ), null );

        /// <summary>The name of the link after which to create a link from a fresh backup-set to the previous latest on-top.</summary>
        public static readonly PropertyDefinition LATEST_BACKUPSET_LINK_NAME_PROPERTY = PropertyDefinition.Register<string, BackupOptionsTO>( nameof( LatestBackupSetLinkName ), null );

        /// <summary>Whether or not the destination files of a backup should be verified upon success.</summary>
        public static readonly PropertyDefinition VERIFY_MODE_PROPERTY = PropertyDefinition.Register<VerifyMode, BackupOptionsTO>( nameof( VerifyMode ), VerifyMode.None );

        /// <summary>The networks that the host must not be connect child.</summary>
        public static readonly PropertyDefinition FORBIDDEN_NETWORKS_PROPERTY = PropertyDefinition.Register<HashSet<string>, BackupOptionsTO>( nameof( ForbiddenNetworks ), () => new HashSet<string>() );

        /// <summary>For enabling and defining the big-files-support.</summary>
        public static readonly PropertyDefinition BIG_FILE_OPTIONS_PROPERTY = PropertyDefinition.Register<BigFileOptionsTO, BackupOptionsTO>( nameof( BigFileOptions ), () => new BigFileOptionsTO() );

        /// <summary>Whether or not to preserve all meta-data from duplicated and copied files.</summary>
        [XmlAttribute( "copyAllMetaData" )]
        [DataMember]
        public bool CopyAllMetaData
        {
            get { return GetPropertyValue<bool>( COPY_ALL_META_DATA_PROPERTY ); }
            set { SetPropertyValue( COPY_ALL_META_DATA_PROPERTY, value ); }
        }

        /// <summary>Whether or not to preserve security-descriptors from duplicated and copied files.</summary>
        [XmlAttribute( "copySecurity" )]
        [DataMember]
        public bool CopySecurityInformation
        {
            get { return GetPropertyValue<bool>( COPY_SECURITY_INFORMATION_PROPERTY ); }
            set { SetPropertyValue( COPY_SECURITY_INFORMATION_PROPERTY, value ); }
        }

        /// <summary>Whether or not to use volume shadow copes for file accesses.</summary>
        [XmlAttribute( "useVolumneShadowCopies" )]
        [DataMember]
        public bool UseVolumneShadowCopies
        {
            get { return GetPropertyValue<bool>( USE_VOLUMNE_SHADOW_COPIES_PROPERTY ); }
            set { SetPropertyValue( USE_VOLUMNE_SHADOW_COPIES_PROPERTY, value ); }
        }

        /// <summary>How and if files from the target-set may be reused in terms of meta-data and data-copies.</summary>
        [XmlAttribute( "indexMode" )]
        [DataMember]
        public IndexMode IndexMode
        {
            get { return GetPropertyValue<IndexMode>( INDEX_MODE_PROPERTY ); }
            set { SetPropertyValue( INDEX_MODE_PROPERTY, value ); }
        }

        /// <summary>Whether or not to apply moves-detection.</summary>
        [XmlAttribute( "moveDetection" )]
        [DataMember]
        public MoveDetectionMode MoveDetectionMode
        {
            get { return GetPropertyValue<MoveDetectionMode>( MOVE_DETECTION_MODE_PROPERTY ); }
            set
            {
                SetPropertyValue( MOVE_DETECTION_MODE_PROPERTY, value );

                // Duplicate detection is forced off whenever move detection is turned off, so
                // setting MoveDetectionMode after DuplicateDetection during deserialization can
                // clear a stored true value; the reverse order keeps it.
                if ( value == MoveDetectionMode.Off )
                    DuplicateDetection = false;
            }
        }

        /// <summary>Whether or not to apply duplicates-detection upon a second pass.</summary>
        [XmlAttribute( "duplicateDetection" )]
        [DataMember]
        public bool DuplicateDetection
        {
            get { return GetPropertyValue<bool>( DUPLICATE_DETECTION_PROPERTY ); }
            set { SetPropertyValue( DUPLICATE_DETECTION_PROPERTY, value ); }
        }

        /// <summary>Whether or not to recalculate pseudo checksums for files that have none.</summary>
        [XmlAttribute( "recalcChecksums" )]
        [DataMember]
        public bool RecalcMissingChecksums
        {
            get { return GetPropertyValue<bool>( RECALC_MISSING_CHECKSUMS_PROPERTY ); }
            set { SetPropertyValue( RECALC_MISSING_CHECKSUMS_PROPERTY, value ); }
        }

        /// <summary>Whether or not the destination files of a backup should be verified upon success.</summary>
        [XmlAttribute( "verify" )]
        [DataMember]
        public VerifyMode VerifyMode
        {
            get { return GetPropertyValue<VerifyMode>( VERIFY_MODE_PROPERTY ); }
            set { SetPropertyValue( VERIFY_MODE_PROPERTY, value ); }
        }

        /// <summary>How long the handler shall wait until the target-device is online or no longer blocked.</summary>
        [XmlIgnore]
        [DataMember]
        public TimeSpan TargetOfflineTimeout
        {
            get { return GetPropertyValue<TimeSpan>( TARGET_OFFLINE_TIMEOUT_PROPERTY ); }
            set { SetPropertyValue( TARGET_OFFLINE_TIMEOUT_PROPERTY, value ); }
        }

        /// <summary>How long to wait until the target-device goes online or no-longer blocked.</summary>
        [XmlAttribute( "targetOfflineTimeout" )]
        public int TargetOfflineTimeoutMinutes
        {
            // The cast truncates toward zero, so 90.5 minutes serializes as 90 and sub-minute
            // parts of TargetOfflineTimeout are lost on an XML round-trip.
            get { return ( (int) TargetOfflineTimeout.TotalMinutes ); }
            set { TargetOfflineTimeout = TimeSpan.FromMinutes( value ); }
        }

        /// <summary>Whether or not to wait for the target-device to go online or no-longer blocked.</summary>
        [XmlIgnore]
        public bool WaitForTargetOnline
        {
            get
            {
                var time = TargetOfflineTimeout;
                // A timeout equal to the minimum counts as "do not wait": only a value strictly
                // above five minutes enables waiting, and TimeSpan.MinValue is treated as off as
                // well.
                return ( time == TimeSpan.MinValue ) ? false : ( time.Subtract( MINIMUM_TARGET_OFFLINE_TIMEOUT ).Ticks > 0 );
            }
            set
            {
                if ( value )
                {
                    // Switching waiting on only replaces the minimum (the "off" marker) with the
                    // eight-hour default, so a custom timeout already above the minimum is kept.
                    if ( TargetOfflineTimeout.Equals( MINIMUM_TARGET_OFFLINE_TIMEOUT ) )
                        TargetOfflineTimeout = DEFAULT_TARGET_OFFLINE_TIMEOUT;
                }
                else
                    TargetOfflineTimeout = MINIMUM_TARGET_OFFLINE_TIMEOUT;
            }
        }

        /// <summary>Whether or not to trigger an action when the backup handler has finished its operation (successfully or not).</summary>
        [XmlAttribute( "finishAction" )]
        [DataMember]
        public BackupFinishAction FinishAction
        {
            get { return GetPropertyValue<BackupFinishAction>( FINISH_ACTION_PROPERTY ); }
            set { SetPropertyValue( FINISH_ACTION_PROPERTY, value ); }
        }

        /// <summary>The external command and its potential arguments that shall be started as a subprocess before running the backup.</summary>
        [XmlAttribute( "preBackupCommand" )]
        [DataMember]
        public string PreBackupCommand
        {
            get { return GetPropertyValue<string>( PRE_BACKUP_COMMAND_PROPERTY ); }
            set { SetPropertyValue( PRE_BACKUP_COMMAND_PROPERTY, value ); }
        }

        [XmlIgnore]
        public string PreBackupCommandExe
        {
            get { return SplitCommand( PreBackupCommand )[ 0 ]; }
        }

        [XmlIgnore]
        public string PreBackupCommandArgs
        {
            get { return SplitCommand( PreBackupCommand )[ 1 ]; }
        }

        /// <summary>The external command and its potential arguments that shall be started as a subprocess after a backup has run (successfully or not).</summary>
        [XmlAttribute( "postBackupCommand" )]
        [DataMember]
        public string PostBackupCommand
        {
            get { return GetPropertyValue<string>( POST_BACKUP_COMMAND_PROPERTY ); }
            set { SetPropertyValue( POST_BACKUP_COMMAND_PROPERTY, value ); }
        }

        [XmlIgnore]
        public string PostBackupCommandExe
        {
            get { return SplitCommand( PostBackupCommand )[ 0 ]; }
        }

        [XmlIgnore]
        public string PostBackupCommandArgs
        {
            get { return SplitCommand( PostBackupCommand )[ 1 ]; }
        }

        public static string[] SplitCommand( string command )
        {
            // Both slots stay null for a null command, so the Exe and Args getters return null
            // when the feature is disabled.
            var result = new string[ 2 ];

            if ( command != null )
            {
                var commandTrimmed = command.Trim();
                // The split position is the first double quote found outside braces; a quote at
                // index 0 is ignored, so a command that starts with a quoted path is not split and
                // stays whole in the executable part.
                var quoteIndex = commandTrimmed.FindOutsideBraces( 0, @"""" );
                // With "app.exe" -x the quote sits at index 7, so the arguments become -x and the
                // executable becomes app.exe; with no quote found the arguments are null.
                result[ 1 ] = ( quoteIndex > 0 ) ? commandTrimmed.Substring( quoteIndex + 1 ).Trim() : null;
                result[ 0 ] = ( quoteIndex > 0 ) ? commandTrimmed.Substring( 0, quoteIndex ) : commandTrimmed;
            }

            return result;
        }

        [XmlIgnore]
        public bool IsPreBackupCommandEnabled
        {
            get { return PreBackupCommand != null; }
            // Enabling stores an empty string instead of null, since null is what marks the
            // command as disabled; enabling therefore discards any existing command text.
            set { PreBackupCommand = value ? string.Empty : null; }
        }

        [XmlIgnore]
        public bool IsPostBackupCommandEnabled
        {
            get { return PostBackupCommand != null; }
            set { PostBackupCommand = value ? string.Empty : null; }
        }

        /// <summary>How to handle inner directory-links that may be reached within a symbolic linked directory.</summary>
        [XmlAttribute( "innerLinks" )]
        [DataMember]
        public LinkTraversalBehaviour InnerLinkBehaviour
        {
            get { return GetPropertyValue<LinkTraversalBehaviour>( INNER_LINK_BEHAVIOUR_PROPERTY ); }
            set { SetPropertyValue( INNER_LINK_BEHAVIOUR_PROPERTY, value ); }
        }

        /// <summary>How to handle outer directory-links that may be reached within a symbolic linked directory.</summary>
        [XmlAttribute( "outerLinks" )]
        [DataMember]
        public LinkTraversalBehaviour OuterLinkBehaviour
        {
            get { return GetPropertyValue<LinkTraversalBehaviour>( OUTER_LINK_BEHAVIOUR_PROPERTY ); }
            set { SetPropertyValue( OUTER_LINK_BEHAVIOUR_PROPERTY, value ); }
        }

        /// <summary>The rule by which to create backup-set names.</summary>
        [XmlElement( "backupSetNamingRule" )]
        [DataMember]
        public string BackupSetNamingRule
        {
            get { return GetPropertyValue<string>( BACKUPSET_NAMING_RULE_PROPERTY ); }
            // Backslashes are stripped from the naming rule before it is stored.
            set { SetPropertyValue( BACKUPSET_NAMING_RULE_PROPERTY, value.FilterOut( "\\" ) ); }
        }

        /// <summary>The name of the link after which to create a link from a fresh backup-set to the previous latest on-top.</summary>
        [XmlAttribute( "latestBackupSetLinkName" )]
        [DataMember]
        public string LatestBackupSetLinkName
        {
            get { return GetPropertyValue<string>( LATEST_BACKUPSET_LINK_NAME_PROPERTY ); }
            // Both slash kinds are stripped so the link name cannot form a path.
            set { SetPropertyValue( LATEST_BACKUPSET_LINK_NAME_PROPERTY, value.FilterOut( "\\/" ) ); }
        }

        [XmlArray( ElementName = "networksForbidden", IsNullable = true )]
        [XmlArrayItem( ElementName = "network", Type = typeof( string ) )]
        public string[] ForbiddenNetworksAsArray
        {
            // Returns a copy; changing the array does not change the set.
            get { return ForbiddenNetworks.ToArray(); }
            set
            {
                // The existing set is cleared in place rather than replaced, so a null array fails
                // after the clear has already emptied the set.
                ForbiddenNetworks.Clear();

                foreach ( var network in value )
                    ForbiddenNetworks.Add( network );
            }
        }

        /// <summary>The networks that the host must not be access child.</summary>
        [XmlIgnore]
        [DataMember]
        public HashSet<string> ForbiddenNetworks
        {
            get { return GetPropertyValue<HashSet<string>>( FORBIDDEN_NETWORKS_PROPERTY ); }
            set
            {
                // Null is rejected because IsNetworkAllowed and the array accessor dereference the
                // set without checking.
                ArgumentChecker.CheckNotNull( value, nameof( ForbiddenNetworks ) );
                SetPropertyValue( FORBIDDEN_NETWORKS_PROPERTY, value );
            }
        }

        public bool IsNetworkAllowed( string networkName )
        {
            ArgumentChecker.CheckNotNull( networkName, nameof( IsNetworkAllowed ) );
            // Membership uses the set's own comparer, so the lookup is as case-sensitive as that
            // set.
            return !ForbiddenNetworks.Contains( networkName );
        }

        /// <summary>For enabling and defining the big-files-support.</summary>
        [XmlElement( "bigFileOptions" )]
        [DataMember]
        public BigFileOptionsTO BigFileOptions
        {
            get { return GetPropertyValue<BigFileOptionsTO>( BIG_FILE_OPTIONS_PROPERTY ); }
            set { SetPropertyValue( BIG_FILE_OPTIONS_PROPERTY, value ); }
        }

        #endregion

        #region interface IEquatable<BackupOptionsTO>

        /// <summary>
        /// Equality is delegated to the base comparison of the registered property values.
        /// </summary>
        public bool Equals( BackupOptionsTO other )
        {
            return base.Equals( other );
        }

        #endregion
    }

    [Serializable]
    [DataContract]

    /// <summary>Lists all well-known types for wildcards.</summary>
    [KnownType( typeof( string[] ) )]
    [KnownType( typeof( System.Collections.ObjectModel.ObservableCollection<Wildcard> ) )]
    [XmlRoot( ElementName = "bigfile" )]
    public class BigFileOptionsTO : AbstractDeepTO, IEquatable<BigFileOptionsTO>
    {
        #region constants

        public const string DEFAULT_CALC_CHECKSUM_FILES        = "*.tc";
        public const string DEFAULT_SHRED_FILES                = "*.hdd, *.iso, *.ost, *.pst, *.qed, *.qcow, *.qcow2, *.tc, *.vdi, *.vhd, *.vhdx, *.vmdk";
        /// <summary>
        /// 1024 * 1024 * 500 = 524288000 bytes; the product fits in int before widening to long.
        /// </summary>
        public const long   DEFAULT_PARTITION_FILE_SIZE        = 1024 * 1024 * 500; // 500 MiB
                            
        #endregion
        #region constructor

        public BigFileOptionsTO()
        {
        }

        #endregion

        #region properties

        /// <summary>The files that shall only by checksum-verified but not modified-verified.</summary>
        public static readonly PropertyDefinition CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY = PropertyDefinition.Register<System.Collections.ObjectModel.ObservableCollection<Wildcard>, BigFileOptionsTO>( nameof( ChecksumOnlyFilesWildcard ), () => new System.Collections.ObjectModel.ObservableCollection<Wildcard>(), nameof( ChecksumOnlyFiles ), nameof( ChecksumOnlyFilesAsString ), nameof( IsChecksumOnlyFiles ) );

        /// <summary>The files that shall be backed up as partitioned files.</summary>
        public static readonly PropertyDefinition PARTITION_FILES_WILDCARD_PROPERTY = PropertyDefinition.Register<System.Collections.ObjectModel.ObservableCollection<Wildcard>, BigFileOptionsTO>( nameof( PartitionFilesWildcard ), () => new System.Collections.ObjectModel.ObservableCollection<Wildcard>(), nameof( PartitionFiles ), nameof( PartitionFilesAsString ), nameof( IsPartitionFiles ) );

        /// <summary>The size above which files are treated as big-files.</summary>
        public static readonly PropertyDefinition PARTITION_FILES_MIN_SIZE_PROPERTY = PropertyDefinition.Register<long, BigFileOptionsTO>( nameof( PartitionFilesMinSize ), DEFAULT_PARTITION_FILE_SIZE );

        // Always fire the dependant properties if one of there owning properties has changed.  in order to support notification of the xxxAsString properties.

        protected override void OnPropertyChanged( string propertyName )
        {
            base.OnPropertyChanged( propertyName );

            // StartsWith matches the collection's own name and any change name derived from it, so
            // changes below the collection also raise the dependent ChecksumOnlyFiles,
            // ChecksumOnlyFilesAsString and IsChecksumOnlyFiles notifications.
            if ( propertyName.StartsWith( CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY.PropertyName ) )
                FireDependendPropertyChanged( CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY );

            if ( propertyName.StartsWith( PARTITION_FILES_WILDCARD_PROPERTY.PropertyName ) )
                FireDependendPropertyChanged( PARTITION_FILES_WILDCARD_PROPERTY );
        }

        #region ChecksumOnlyFiles

        [XmlIgnore]
        public IList<Wildcard> ChecksumOnlyFilesWildcard
        {
            get { return GetPropertyValue<System.Collections.ObjectModel.ObservableCollection<Wildcard>>( CHECKSUM_ONLY_FILES_WILDCARD_PROPERTY ); }
        }

        [XmlArray( ElementName = "checksumOnlyFiles" )]
        [XmlArrayItem( ElementName = "pattern", Type = typeof( string ) )]
        [DataMember]
        public string[] ChecksumOnlyFiles
        {
            get
            {
                // The patterns are sorted so the serialized order does not depend on insertion
                // order.
                var result = ChecksumOnlyFilesWildcard.Select( e => e.ToString() ).ToArray();
                Array.Sort( result );
                return result;
            }
            set
            {
                ChecksumOnlyFilesWildcard.Clear();

                // Every pattern is matched case-insensitively, whatever its source.
                foreach ( var str in value )
                    ChecksumOnlyFilesWildcard.Add( new Wildcard( str, System.Text.RegularExpressions.RegexOptions.IgnoreCase ) );
            }
        }

        [XmlIgnore]
        public string ChecksumOnlyFilesAsString
        {
            get
            {
                if ( ChecksumOnlyFilesWildcard.Count > 0 )
                {
                    var sb = new System.Text.StringBuilder();

                    foreach ( var expr in ChecksumOnlyFilesWildcard )
                    {
                        sb.Append( expr.ToString() );
                        sb.Append( ", " );
                    }

                    // Removes the trailing ", " separator added after the last pattern.
                    return sb.ToString( 0, sb.Length - 2 );
                }
                else
                    return string.Empty;
            }
            set
            {
                // An empty or null string clears the list; note that the non-empty branch keeps
                // empty entries, so "a,,b" adds an empty pattern.
                if ( string.IsNullOrEmpty( value ) )
                    ChecksumOnlyFilesWildcard.Clear();
                else
                {
                    ChecksumOnlyFilesWildcard.Clear();

                    // Both comma and semicolon separate patterns and surrounding spaces are
                    // trimmed, so "*.iso; *.vhd" gives two patterns.
                    foreach ( var str in value.Split( new[] { ',', ';' } ) )
                        ChecksumOnlyFilesWildcard.Add( new Wildcard( str.Trim(), System.Text.RegularExpressions.RegexOptions.IgnoreCase ) );
                }
            }
        }

        [XmlIgnore]
        public bool IsPartitionFiles
        {
            get { return ( PartitionFilesWildcard.Count > 0 ); }
            set
            {
                // Returns early when the state already matches, so switching on a list that
                // already has entries does not overwrite them with the defaults.
                if ( value == IsPartitionFiles )
                    return;

                // Switching on loads the default list of large container and image extensions.
                if ( value )
                    PartitionFilesAsString = DEFAULT_SHRED_FILES;
                else
                    PartitionFilesWildcard.Clear();
            }
        }

        #endregion
        #region PartitionFiles

        [XmlIgnore]
        public IList<Wildcard> PartitionFilesWildcard
        {
            get { return GetPropertyValue<System.Collections.ObjectModel.ObservableCollection<Wildcard>>( PARTITION_FILES_WILDCARD_PROPERTY ); }
        }

        [XmlIgnore]
        public bool IsChecksumOnlyFiles
        {
            get { return ( ChecksumOnlyFilesWildcard.Count > 0 ); }
            set
            {
                if ( value == IsChecksumOnlyFiles )
                    return;

                // Switching on loads the single default checksum-only pattern.
                if ( value )
                    ChecksumOnlyFilesAsString = DEFAULT_CALC_CHECKSUM_FILES;
                else
                    ChecksumOnlyFilesWildcard.Clear();
            }
        }

        public bool CheckIfFile2Checksum( string filePath )
        {
            ArgumentChecker.CheckNotNull( filePath, nameof( filePath ) );

            // Only the file name is matched against the patterns, not the directory part of the
            // path.
            var fileName = PathUtilities.GetFileName( filePath, true );

            // An empty pattern list matches nothing, so no file is treated as checksum-only.
            return ChecksumOnlyFilesWildcard.Any( e => e.IsMatch( fileName ) );
        }

        /// <summary>The files that shall be backed up as partitioned files.</summary>
        [XmlArray( ElementName = "partitionFiles" )]
        [XmlArrayItem( ElementName = "pattern", Type = typeof( string ) )]
        [DataMember]
        public string[] PartitionFiles
        {
            get
            {
                var result = PartitionFilesWildcard.Select( e => e.ToString() ).ToArray();
                Array.Sort( result );
                return result;
            }
            set
            {
                PartitionFilesWildcard.Clear();

                foreach ( var str in value )
                    PartitionFilesWildcard.Add( new Wildcard( str, System.Text.RegularExpressions.RegexOptions.IgnoreCase ) );
            }
        }

        [XmlIgnore]
        public string PartitionFilesAsString
        {
            get
            {
                if ( PartitionFilesWildcard.Count > 0 )
                {
                    var sb = new System.Text.StringBuilder();

                    foreach ( var expr in PartitionFilesWildcard )
                    {
                        sb.Append( expr.ToString() );
                        sb.Append( ", " );
                    }

                    return sb.ToString( 0, sb.Length - 2 );
                }
                else
                    return string.Empty;
            }
            set
            {
                if ( string.IsNullOrEmpty( value ) )
                    PartitionFilesWildcard.Clear();
                else
                {
                    PartitionFilesWildcard.Clear();

                    foreach ( var str in value.Split( new[] { ',', ';' } ) )
                        PartitionFilesWildcard.Add( new Wildcard( str.Trim(), System.Text.RegularExpressions.RegexOptions.IgnoreCase ) );
                }
            }
        }

        /// <summary>The size above which files are treated as big-files.</summary>
        [XmlAttribute( "partitionFilesMinSize" )]
        [DataMember]
        public long PartitionFilesMinSize
        {
            get { return GetPropertyValue<long>( PARTITION_FILES_MIN_SIZE_PROPERTY ); }
            set { SetPropertyValue( PARTITION_FILES_MIN_SIZE_PROPERTY, value ); }
        }

        public bool CheckIfFile2Partition( string filePath, long fileSize )
        {
            ArgumentChecker.CheckNotNull( filePath, nameof( filePath ) );

            var fileName = PathUtilities.GetFileName( filePath, true );

            // Both conditions must hold: the size reaches the minimum (inclusive, 500 MiB =
            // 524288000 bytes by default) and the name matches a pattern; an empty pattern list
            // never partitions.
            return ( fileSize >= PartitionFilesMinSize ) && PartitionFilesWildcard.Any( e => e.IsMatch( fileName ) );
        }

        #endregion

        #endregion
        #region interface IEquatable<BigFileOptionsTO>

        /// <summary>
        /// Equality is delegated to the base comparison of the registered property values.
        /// </summary>
        public bool Equals( BigFileOptionsTO other )
        {
            return base.Equals( other );
        }

        #endregion
    }

}
