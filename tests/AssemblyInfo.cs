// The tests share one application, whose jobs and folders they change, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
