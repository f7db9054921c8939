using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using GardeNo.Logging;
using GardeNo.States;
using GardeNo.Utilities;

namespace GardeNo.Worker
{
	/// <summary>
	/// Describes a rubber band, that holds two workers associated with each other the amount of
	/// iterations they should not exceed. If one worker is waiting, the other worker will continue
	/// until he reaches the maximum distance.
	/// </summary>
	public class RubberBandCondition : RubberBandConditionConfiguration
	{
        /// <summary>
        /// Fields
        /// </summary>
        private readonly IIteratingWorker m_Leader; 
        private readonly IIteratingWorker m_Follower; 
        private readonly ConditionalBooleanState m_LeaderStopCondition; 
        private readonly ConditionalBooleanState m_FollowerStopCondition; 
        private ILogger? m_Logger;
        private IState<ulong>? m_DynamicMaxDistance;

        /// <summary>
        /// Prepares <code>leader</code> and <code>follower</code> in order to stop, when the maximum
        /// distance is reached.
        /// </summary>
        /// <param name="leader">
        /// The leader worker.
        /// </param>
        /// <param name="follower">
        /// The follower worker.
        /// </param>
        public RubberBandCondition(IIteratingWorker leader, IIteratingWorker follower)
        {
            ArgumentChecker.CheckNotNull(leader, nameof(leader));
            ArgumentChecker.CheckNotNull(follower, nameof(follower));
            m_Leader = leader;
            m_Follower = follower;
            // follower's condition ? get always stop flag
            m_FollowerStopCondition = new ConditionalBooleanState((_) => true);
            m_LeaderStopCondition = new ConditionalBooleanState(CheckLeaderCondition)
            { Reason = "Follower is far away." };
            m_FollowerStopCondition = new ConditionalBooleanState((oldStop) =>
            {
                // an indicator for the leader's stop flag ~ wait for it to be changed
                var _ = m_LeaderStopCondition.Value;
                // A terminated leader never advances, so the follower is released instead of
                // waiting forever.
                if (m_Leader.WorkerState.IsTerminated())
                {
                    return false;
                }
                // Indexes are unsigned, so this case must be handled before subtracting.
                if (m_Leader.Index <= m_Follower.Index)
                {
                    if (!oldStop)
                    {
                        Logger.Log(LogLevel.Debug, $"FOLLOWER {m_Follower.Id} has reached {m_Follower.Index} > LEADER {m_Leader.Id} has reached {m_Leader.Index} -> START");
                    }
                    return true;
                }
                ulong dist = m_Leader.Index - m_Follower.Index;
                // Near the leader the follower stops, which leaves the leader room to move on.
                if (dist <= StopDistance)
                {
                    if (!oldStop)
                    {
                        Logger.Log(LogLevel.Debug, $"FOLLOWER {m_Follower.Id} has reached {m_Follower.Index} > LEADER {m_Leader.Id} has reached {m_Leader.Index} with distance {dist} <= stop distance {StopDistance} -> START");
                    }
                    return true;
                }
                else if (dist > StartDistance)
                {
                    if (oldStop)
                    {
                        Logger.Log(LogLevel.Debug, $"FOLLOWER {m_Follower.Id} has reached {m_Follower.Index} > LEADER {m_Leader.Id} has reached {m_Leader.Index} with distance {dist} > start distance {StartDistance} -> START");
                    }
                    return false;
                }
                else
                {
                    return oldStop;
                }
            })
            { Reason = "Leader is far away." };
            // add conditions
            m_Leader.StopCondition.Add(m_LeaderStopCondition);
            // Both workers now stop whenever their own condition says so.
            m_Follower.StopCondition.Add(m_FollowerStopCondition);
            // register listener
            m_Leader.State.StateChanged += MyStateHandler;
            // Every state change of either worker re-evaluates both conditions.
            m_Follower.State.StateChanged += MyStateHandler;
        }

        /// <summary>
        /// Gets or Sets the logger of this rubber band.
        /// </summary>
        public ILogger Logger 
        {
            get
            {
                // Without a set logger the shared global logger is used.
                return m_Logger == null ? GardeNo.Logging.Logger.Instance : m_Logger;
            }
            set
            {
                m_Logger = value;    
            }
        }

        /// <summary>
        /// Checks the conditions, when the state of a worker has changed.
        /// </summary>
        private void MyStateHandler(IState<WorkerState> _)
        {
            Check();
        }

        /// <summary>
        /// Checks the state of the workers of this rubber band and applies new.
        /// </summary>
        public void Check()
        {
            // The leader is checked first, because the follower condition reads its value.
            m_LeaderStopCondition.Check();
            m_FollowerStopCondition.Check();
        }

        /// <summary>
        /// Returns a boolean value, whether the leader worker should be stopped.
        /// </summary>
        /// <param name="oldStop">
        /// The last stop flag.
        /// </param>
        /// <returns>
        /// The new stop flag.
        /// </returns>
        private bool CheckLeaderCondition(bool oldStop)
        {
            // we won't to get a effect of this condition immediately ~ termination state ...
            var _ = m_FollowerStopCondition.Value;
            // A leader at or behind the follower can always run; this also guards the unsigned
            // subtraction below.
            if (m_Leader.Index <= m_Follower.Index)
            {
                // logging
                if (oldStop)
                {
                    Logger.Log(LogLevel.Debug, $"LEADER {m_Leader.Id} has reached {m_Leader.Index} <= FOLLOWER {m_Follower.Id} has reached {m_Follower.Index} -> START");
                }
                // start/continue
                return false;
            }
            ulong dist = m_Leader.Index - m_Follower.Index;
            // The leader stops when the gap reaches the maximum, and resumes only at or below
            // LeaderStartDistance, so it does not flip at every step.
            if (dist >= MaxDistance)
            {
                if (!oldStop)
                {
                    Logger.Log(LogLevel.Debug, $"LEADER {m_Leader.Id} has reached {m_Leader.Index} too far away, because distance {dist} > maximum distance {MaxDistance} to FOLLOWER {m_Follower.Id} has reached {m_Follower.Index} -> STOP");
                }
                // stop
                return true;
            }
            if (dist <= LeaderStartDistance)
            {
                if (oldStop)
                {
                    Logger.Log(LogLevel.Debug, $"LEADER {m_Leader.Id} has reached {m_Leader.Index} too far away, because distance {dist} < leader start distance {LeaderStartDistance} to FOLLOWER {m_Follower.Id} has reached {m_Follower.Index} -> START");
                }
                // start/continue
                return false;
            }
            // keep the last stop flag
            return oldStop;
        }

        /// <summary>
        /// Configures the maximum distance by the specified absolute distance.
        /// 
        /// Use <code>A(abs) = F(rel) * D(max)</code>, to calc. the osulte distance.
        /// </summary>
        /// <param name="maxDistance">
        /// The maximum distance to the leader worker.
        /// </param>
        /// <param name="configuration">
        /// The other settings of the rubber band configuration.
        /// </param>
        public void Configure(IState<ulong> maxDistance, RubberBandConditionConfiguration configuration)
        {
            ArgumentChecker.CheckNotNull(maxDistance, nameof(maxDistance));
            ArgumentChecker.CheckNotNull(configuration, nameof(configuration));
            // Copying also sets MaxDistance, but it is overwritten below by the dynamic value.
            CopyFrom(configuration);
            if (m_DynamicMaxDistance != null)
            {
                // The old source is unsubscribed so only the latest one can change MaxDistance.
                m_DynamicMaxDistance.StateChanged -= DynamicMaxDistanceStateHanlder;
            }
            m_DynamicMaxDistance = maxDistance;
            // add handler
            m_DynamicMaxDistance.StateChanged += DynamicMaxDistanceStateHanlder;
            MaxDistance = m_DynamicMaxDistance.Value;
            // The conditions are checked at once, so the new limits take effect without waiting
            // for a worker state change.
            Check();
        }

        /// <summary>
        /// Applies the changed maximum distance.
        /// </summary>
        /// <param name="state">
        /// The changed state.
        /// </param>
        private void DynamicMaxDistanceStateHanlder(IState<ulong> state)
        {
            MaxDistance = m_DynamicMaxDistance.Value;
            Check();
        }

        /// <summary>
        /// Gets the leader worker.
        /// </summary>
        public IIteratingWorker Leader { get { return m_Leader; } }

        /// <summary>
        /// Gets the follower worker.
        /// </summary>
        public IIteratingWorker Follower { get { return m_Follower; } }

        /// <summary>
        /// Gets the condition of the leader worker.
        /// </summary>
        public IConditionalBooleanState LeaderStopCondition { get { return m_LeaderStopCondition; } }

        /// <summary>
        /// Gets the condition of the follower worker.
        /// </summary>
        public IConditionalBooleanState FollowerStopCondition { get { return m_FollowerStopCondition; } }
    }

    /// <summary>
    /// The configuration of a rubber band condition.
    /// </summary>
    [DataContract]
    [XmlRoot(ElementName = "rubberBandConfiguration")]
    public class RubberBandConditionConfiguration
	{
        /// <summary>
        /// The maximum distance.
        /// </summary>
        private ulong m_MaxDistance;
        /// <summary>
        /// The relative distance, at which the leader starts again.
        /// </summary>
        private float m_LeaderStartDistance = 0.4f;
        /// <summary>
        /// The relative distance, at which the follower starts again.
        /// </summary>
        private float m_StartDistance = 0.75f;
        /// <summary>
        /// The relative distance, at which the follower stops.
        /// </summary>
        private float m_StopDistance = 0.01f;

        /// <summary>
        /// Creates a new configuration with default settings.
        /// </summary>
        public RubberBandConditionConfiguration()
		{
		}

        /// <summary>
        /// Creates a new configuration by the specified settings.
        /// </summary>
        /// <param name="maxDistance">
        /// The maximum distance.
        /// </param>
        /// <param name="leaderStartDistance">
        /// The relative distance, at which the leader starts again.
        /// </param>
        /// <param name="startDistance">
        /// The relative distance, at which the follower starts again.
        /// </param>
        /// <param name="stopDistance">
        /// The relative distance, at which the follower stops.
        /// </param>
        public RubberBandConditionConfiguration(ulong maxDistance, float leaderStartDistance, float startDistance, float stopDistance)
        {
            this.m_MaxDistance = maxDistance;
            LeaderStartDistanceRelative = leaderStartDistance;
            StartDistanceRelative = startDistance;
            StopDistanceRelative = stopDistance;
        }

        /// <summary>
        /// Copies the settings of the specified rubber band to this one.
        /// </summary>
        /// <param name="configuration">
        /// The rubber band to be copied from.
        /// </param>
        public void CopyFrom(RubberBandConditionConfiguration configuration)
		{
			ArgumentChecker.CheckNotNull(configuration, nameof(configuration));
			MaxDistance = configuration.MaxDistance;
			LeaderStartDistanceRelative = configuration.LeaderStartDistanceRelative;
			StartDistanceRelative = configuration.StartDistanceRelative;
			StopDistanceRelative = configuration.StopDistanceRelative;
		}

		/// <summary>
		/// Returns the maximum distance of both workers.
		/// </summary>
		[DataMember]
		[XmlAttribute("MaxDistance")]
		public ulong MaxDistance
		{
			get
			{
				return m_MaxDistance;
			}
			set
			{
				m_MaxDistance = value;
			}
		}

		/// <summary>
		/// Gets the absolute distance, at which the leader starts again.
		/// </summary>
		public ulong LeaderStartDistance { get { return GetValue(m_LeaderStartDistance); } }

		private ulong GetValue(double factor)
		{
			// Example: factor 0.4 with maximum 10 gives 4.
			ulong value = (ulong)System.Math.Round(factor * m_MaxDistance);
			// make values exclusive as possible
			// factor > 0 and value == 0 //->// value = 1
			if (factor > 0 && value == 0)
            {
                // A nonzero factor never yields zero, e.g. 0.01 of 10 rounds to 0 and becomes 1.
                value = 1;
            }
			// factor < 1 and value == d // -> // value = d - 1
			else if (factor < 1 && value == m_MaxDistance && m_MaxDistance > 0)
            {
                // A factor below one stays under the maximum, e.g. 0.99 of 10 rounds to 10 and
                // becomes 9. With a maximum of zero nothing is changed.
                value = m_MaxDistance - 1;
            }
			return value;
		}

		/// <summary>
		/// Gets or sets the relative distance, at which the leader starts again.
		/// </summary>
		[DataMember]
		[XmlAttribute("LeaderStartDistance")]
		public float LeaderStartDistanceRelative 
		{ 
			get
			{
				return this.m_LeaderStartDistance; 
			}
			set
			{
				// Only this relative value is range-checked to 0 through 1.
				ArgumentChecker.CheckRangeInclusive(value, 0, 1, nameof(value));
				this.m_LeaderStartDistance = value;
			}
		}

		/// <summary>
		/// Gets the absolute distance, at which the follower starts again.
		/// </summary>
		public ulong StartDistance { get { return GetValue(m_StartDistance); } }

		/// <summary>
		/// Gets or sets the relative distance, at which the follower starts again.
		/// </summary>
		[DataMember]
		[XmlAttribute("StartDistance")]
		public float StartDistanceRelative 
		{ 
			get
            {
                return this.m_StartDistance; 
            }
			set
			{
                this.m_StartDistance = value;
            }
        }

		/// <summary>
		/// Gets the absolute distance, at which the follower stops.
		/// </summary>
		public ulong StopDistance { get { return GetValue(m_StopDistance); } }

		/// <summary>
		/// Gets or sets the relative distance, at which the follower stops.
		/// </summary>
		[DataMember]
		[XmlAttribute("StopDistance")]
		public float StopDistanceRelative 
		{ 
			get
            {
                return this.m_StopDistance; 
            }
			set
			{
				this.m_StopDistance = value;
			}
		}

        /// <summary>
        /// Returns the configuration as XML.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            using (TextWriter writer = new StringWriter(builder))
            {
                XmlSerializer s = new XmlSerializer(typeof(RubberBandConditionConfiguration));
                var copy = new RubberBandConditionConfiguration();
                copy.CopyFrom(this);
                s.Serialize(writer, copy);
                // Closing the writer leaves the built text in the StringBuilder, which is read
                // after the using block.
                writer.Close();
            }
            return builder.ToString();
        }
    }
}
