/*
 * Limiter over QuotaLimiterCluster whose constructor rejects any config that sets a positive
 * LimitedThroughput without a positive LimitedThroughputWorkingMax; Config exposes the base config
 * cast to QuotaLimiterConfig.
 */
using System;

namespace CrawlerLib.Engine.Limiter {
	[System.Reflection.Obfuscation(Exclude = true)]
	public class QuotaLimiter: LimiterBase<QuotaLimiterCluster> {
		public QuotaLimiter(QuotaLimiterConfig config)
			: base(config) {
			if (config.LimitedThroughput > 0 && config.LimitedThroughputWorkingMax <= 0) {
				throw new ArgumentException("LimitedThroughputWorkingMax must be positive when limiting throughput", "config");
			}
		}

		public QuotaLimiterConfig Config {
			get { return (QuotaLimiterConfig)base.Config; }
		}
	}
}
