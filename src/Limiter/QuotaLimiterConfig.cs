using CrawlerLib.Engine.OperationCost;

using System;

namespace CrawlerLib.Engine.Limiter {
	[System.Reflection.Obfuscation(Exclude = true)]
	public class QuotaLimiterConfig: LimiterConfigBase {
		/// <summary>
		/// Both limits start at int.MaxValue, so a new config does not limit running or working
		/// items unless they are set.
		/// </summary>
		public QuotaLimiterConfig() {
			this.MaxRunningLimited = int.MaxValue;
			this.LimitedThroughputWorkingMax = int.MaxValue;
		}

		public override Type GetLimiterType() {
			return typeof(QuotaLimiter);
		}

		// Total number of items allowed
		// Default: 0 => unlimited
		public int LimitedThroughput {
			set;
			get;
		}

		// Total number of outstanding items allowed when the throughput is becoming zero
		// Default: 0 => not limited
		public int LimitedThroughputIdleMax {
			set;
			get;
		}

		// Time interval for which the item count their throughput
		// Default: 0 => resets every time
		public TimeSpan LimitedThroughputInterval {
			set;
			get;
		}

		// Total number of outstanding items allowed regardless of their throughput
		// Default: int.MaxValue
		public int LimitedThroughputWorkingMax {
			set;
			get;
		}

		// Maximum number of items allowed (typically channels)
		// Default: int.MaxValue
		public int MaxRunningLimited {
			set;
			get;
		}

		public OperationCostCollection OperationCostThroughput {
			set;
			get;
		}

		public OperationCostCollection OperationCostThroughputIdleMax {
			set;
			get;
		}

		public TimeSpan OperationCostThroughputInterval {
			set;
			get;
		}

		public OperationCostCollection OperationCostThroughputWorkingMax {
			set;
			get;
		}
	}
}
