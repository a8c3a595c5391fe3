// The program keeps its state in statics (Global, LocalDb): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
