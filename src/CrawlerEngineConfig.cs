using System;
using System.Collections.Generic;
using System.Reflection;
using CrawlerLib.Engine.OperationProcessor;
using CrawlerLib.Engine.OperationProcessor.Async;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// Engine limits. Each limit getter caps the stored value at the matching License restriction,
    /// so a value read back may be lower than the one set.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class CrawlerEngineConfig
    {
        #region Delegates

        /// <summary>
        /// isError marks failures. details may carry extra text beyond message.
        /// </summary>
        public delegate void LogMessageDelegate(bool isError, string message, string details);

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CrawlerEngineConfig"/> class.
        /// </summary>
        public CrawlerEngineConfig()
        {
            // A new config always starts with the async processor. Callers add to this list or
            // replace it.
            this.OperationProcessorConfigs = new List<IOperationProcessorConfig>();

            // Default OperationProcessors
            this.OperationProcessorConfigs.Add(new AsyncOperationProcessorConfig());

            this.MaxWorkingTasks = 2000;
            this.MaxFinishedTasks = 5000;

            this.TasksPerMinuteCheckInterval = TimeSpan.FromSeconds(60);
            // int.MaxValue means no limit of its own, so only the License restriction applies.
            this.MaxTasksPerMinute = int.MaxValue;

            // Defaults to one worker per logical processor, subject to the License cap.
            this.WorkerThreadCount = Environment.ProcessorCount;
        }

        #endregion

        #region Public Properties

        public LogMessageDelegate LogMessage { get; set; }

        /// <summary>
        /// Maximal number of finished tasks. If less tasks are finished, the oldest are removed from history.
        /// </summary>
        public int MaxFinishedTasks { get; set; }

        /// <summary>
        /// Gets or sets the max tasks per minute (only updated every TasksPerMinuteCheckInterval).
        /// </summary>
        /// <value>
        /// The max tasks per minute.
        /// </value>
        public int MaxTasksPerMinute
        {
            get
            {
                // Math.Min means a larger value that has been set is silently reduced when read.
                return Math.Min(this.maxTasksPerMinute, License.RestrictionMaxTasksPerMinute);
            }

            set { this.maxTasksPerMinute = value; }
        }

        /// <summary>
        /// Maximal number of working tasks. If less tasks are working, new are started.
        /// </summary>
        public int MaxWorkingTasks
        {
            get
            {
                return Math.Min(this.maxWorkingTasks, License.RestrictionMaxWorkingTasks);
            }

            set { this.maxWorkingTasks = value; }
        }

        /// <summary>
        /// Gets or sets the tasks per minute check interval.
        /// </summary>
        /// <value>
        /// The tasks per minute check interval.
        /// </value>
        public TimeSpan TasksPerMinuteCheckInterval
        {
            get
            {
                // Returns the stored interval only while it is shorter than the License maximum;
                // otherwise the maximum is returned.
                if (this.tasksPerMinuteCheckInterval < License.RestrictionMaxTasksPerMinuteMaxCheckInterval)
                {
                    return this.tasksPerMinuteCheckInterval;
                }
                else
                {
                    return License.RestrictionMaxTasksPerMinuteMaxCheckInterval;
                }
            }

            set { this.tasksPerMinuteCheckInterval = value; }
        }

        /// <summary>
        /// Gets or sets the worker thread count used to load balance local operations (operations which does not involve HTTP request).
        /// </summary>
        /// <value>
        /// The worker thread count.
        /// </value>
        public int WorkerThreadCount
        {
            get
            {
                return Math.Min(this.workerThreadCount, License.RestrictionMaxEngineWorkerThreadCount);
            }
            set { this.workerThreadCount = value; }
        }

        /// <summary>
        /// Gets or sets the operation processor configs.
        /// </summary>
        /// <value>
        /// The operation processor.
        /// </value>
        public List<IOperationProcessorConfig> OperationProcessorConfigs { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Keys are matched case-insensitively. Values use the current culture's parsing, so bad
        /// text throws FormatException and an unknown key throws KeyNotFoundException.
        /// </summary>
        public virtual void SetParameter(string key, string value)
        {
            string loweredKey = key.ToLowerInvariant();

            switch (loweredKey)
            {
                case "workerthreadcount":
                    this.WorkerThreadCount = int.Parse(value);
                    break;

                case "maxtasksperminute":
                    this.MaxTasksPerMinute = int.Parse(value);
                    break;

                case "tasksperminutecheckinterval":
                    // TimeSpan text takes the form "00:01:00", not a number of seconds.
                    this.TasksPerMinuteCheckInterval = TimeSpan.Parse(value);
                    break;

                case "maxfinishedtasks":
                    this.MaxFinishedTasks = int.Parse(value);
                    break;

                case "maxworkingtasks":
                    this.MaxWorkingTasks = int.Parse(value);
                    break;

                default:
                    throw new KeyNotFoundException("No parameter for key " + key);
            }
        }

        public void SetParameters(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            foreach (var setting in parameters)
            {
                // Lower-casing here is repeated inside SetParameter. Parameters are applied in
                // order, so a later duplicate key overrides an earlier one.
                var key = setting.Key.ToLowerInvariant();
                var value = setting.Value;

                this.SetParameter(key, value);
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// The max tasks per minute.
        /// </summary>
        private int maxTasksPerMinute;

        /// <summary>
        /// Maximal number of working tasks.
        /// </summary>
        private int maxWorkingTasks;

        /// <summary>
        /// The tasks per minute check interval.
        /// </summary>
        private TimeSpan tasksPerMinuteCheckInterval;

        /// <summary>
        /// The worker thread count.
        /// </summary>
        private int workerThreadCount;

        #endregion
    }
}
