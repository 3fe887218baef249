using Xunit;

// The app's services are process-wide singletons (loggers, repositories, event aggregator): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
